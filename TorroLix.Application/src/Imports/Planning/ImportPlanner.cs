/*
 * Turns the rows read from an import file, together with the tenant's existing customers, invoices
 * and receivable cases, into an import plan: preview rows, planned customer and invoice changes,
 * counts and a data token. Plan creates one PlanningRun per call, and its Execute runs fixed
 * phases over a shared list of Row objects. The phases are per-row value checks, key assignment,
 * in-file consistency and duplicate checks, customer resolution, invoice resolution and, in
 * snapshot mode, the missing-invoice check. Each phase only looks at rows whose Action is still
 * null, so a row failed by an earlier phase drops out of the later ones. Several domain factory
 * methods are called on trial so that their rule violations become row messages, and Build then
 * assembles the plan from the rows, the per-key CustomerResolution entries and the planned lists.
 */
using System.Text;
using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// Berechnet aus Zeilen, vorhandenen Daten und Mapping einen deterministischen Importplan (siehe
/// Plan-Dokument Arbeitspaket 8, »Vertrag: ImportPlanner«). Der Planner ändert weder die Datenbank noch eine
/// Sitzung; er wird vom <see cref="ImportExecutor"/> erneut aufgerufen und liefert dann denselben Plan – daher
/// ist jede Sortierung ordinal und rein auf stabile Schlüssel (Kundennummern, Namen, neue GUIDs) gestützt.
/// </summary>
internal static partial class ImportPlanner
{
    /// <summary>Plant den Import vollständig.</summary>
    public static ImportPlan Plan(ImportPlanInput input)
    {
        // Each call builds a fresh PlanningRun, so no state is carried from one planning call to
        // the next.
        ArgumentNullException.ThrowIfNull(input);
        return new PlanningRun(input).Execute();
    }

    /// <summary>Namensschlüssel – abgeglichen wird ohne Unterscheidung von Groß- und Kleinschreibung/mehrfachen Leerzeichen.</summary>
    internal static string NormalizeName(string name) =>
        string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>
    /// Deterministische Signatur der für die Planung relevanten Bestandsdaten. Wird beim Quittieren geprüft, damit
    /// ein Plan, der gegen einen inzwischen geänderten Bestand von einem anderen Importlauf dieses Mandanten
    /// geschrieben wurde, nicht stillschweigend auf den aktuellen Bestand angewendet wird. Nicht berücksichtigt sind
    /// nutzerbezogene Daten laufender Prozesse (Wiedervorlagen, Benachrichtigungszustände): Deren Änderung widerspricht
    /// nicht dem Ergebnis des Plans.
    /// </summary>
    internal static string ComputeDataToken(SourceKey source, IEnumerable<Customer> customers,
        IEnumerable<Invoice> invoices, IEnumerable<ReceivableCase> cases)
    {
        StringBuilder builder = new();
        // The source key opens the text, so identical data under another source yields a different
        // token.
        builder.Append(source.Value).Append('\n');
        // Each section is sorted by Id, so the token does not depend on the order in which the
        // caller supplies the entities.
        foreach (Customer customer in customers.OrderBy(c => c.Id))
        {
            builder.AppendJoin('|', "C", customer.Id, customer.UpdatedAtUtc.UtcTicks, customer.ExternalCustomerId,
                customer.Name, customer.Email).Append('\n');
        }

        foreach (Invoice invoice in invoices.OrderBy(i => i.Id))
        {
            // Amounts are formatted with the invariant culture, so the token does not depend on
            // the current culture. Nullable dates and the missing-since timestamp add their
            // numbers only when they are set.
            builder.AppendJoin('|', "I", invoice.Id, invoice.UpdatedAtUtc.UtcTicks, invoice.CustomerId,
                invoice.ExternalInvoiceId, invoice.InvoiceNumber, invoice.InvoiceDate?.DayNumber, invoice.DueDate.DayNumber,
                invoice.OriginalAmount.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                invoice.OriginalAmountIsDerived,
                invoice.OpenAmount.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                invoice.Currency.Value, invoice.Status, invoice.SourceStatus,
                invoice.MissingFromSourceSinceUtc?.UtcTicks).Append('\n');
        }

        foreach (ReceivableCase receivableCase in cases.OrderBy(c => c.Id))
        {
            // For cases only the status, the event count and the number of open follow-ups are
            // hashed, not their contents.
            builder.AppendJoin('|', "R", receivableCase.Id, receivableCase.InvoiceId,
                receivableCase.UpdatedAtUtc.UtcTicks, receivableCase.Status, receivableCase.Events.Count,
                receivableCase.FollowUps.Count(f => f.IsOpen)).Append('\n');
        }

        // Hashes the UTF-8 text with SHA-256 and returns it as 64 uppercase hex characters, a
        // fixed-length string that can be stored and compared directly.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>Als Einheit aufgelöster Kundenbezug: bestehend, neu oder ein Konflikt.</summary>
    private sealed class CustomerResolution
    {
        /// <summary>
        /// Same CustomerKey the rows carry, with an id: or name: prefix. Build orders its output by
        /// it, and PlannedNewInvoice uses it to point at a customer that has yet to be created.
        /// </summary>
        public required string Key { get; init; }
        /// <summary>
        /// Starts as Existing; ResolveCustomers overwrites it through SetExisting, SetNew or
        /// Conflict.
        /// </summary>
        public CustomerResolutionKind Kind { get; set; } = CustomerResolutionKind.Existing;
        public Customer? Existing { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? ExternalId { get; set; }
        public string? Email { get; set; }
        public string? Problem { get; set; }

        /// <summary>Geplante Namensänderung eines bestehenden Kunden (Datei als Quelle).</summary>
        public string? NewName { get; set; }
        /// <summary>Geplante Ergänzung der E-Mail-Adresse eines bestehenden Kunden.</summary>
        public string? EmailToAssign { get; set; }
        /// <summary>Hinweis auf eine abweichende E-Mail-Adresse (bestehende Adresse bleibt unverändert).</summary>
        public string? EmailNote { get; set; }
        /// <summary>Zuordnung nur über den Namen – keine externe Kunden-ID, also nicht eindeutig.</summary>
        public bool MatchedByNameOnly { get; set; }
        /// <summary>E-Mail-Adresse stimmt mit der Adresse des namengleich gefundenen Kunden überein.</summary>
        public bool EmailConfirmed { get; set; }

        /// <summary>
        /// A differing EmailNote does not count as an update; it only appears in the preview
        /// message.
        /// </summary>
        public bool HasUpdate => NewName != null || EmailToAssign != null;
        /// <summary>
        /// Set by PlanNew and PlanUpdate once any row for this customer is planned, unchanged
        /// invoices included. Build emits customer updates only for resolutions that are used.
        /// </summary>
        public bool IsUsed { get; set; }
        /// <summary>
        /// Only becomes true for New resolutions with at least one planned new invoice. Build
        /// creates new customers only when it is set, so a new customer whose rows all failed is
        /// not created.
        /// </summary>
        public bool HasNewInvoice { get; set; }
    }

    /// <summary>Eine gültige, noch nicht aussortierte Zeile.</summary>
    private sealed class Row
    {
        /// <summary>
        /// Holds the normalized item: optional text is trimmed, and blank values are turned into
        /// null.
        /// </summary>
        public required SourceOpenItem Item { get; init; }
        /// <summary>
        /// Wherever rows are ordered, a null line number sorts after all numbered lines through the
        /// int.MaxValue fallback.
        /// </summary>
        public int? Line => Item.SourceLineNumber;
        /// <summary>
        /// Set only when ValidateFields succeeds. Rows that failed validation keep null here, which
        /// is why later reads use null-conditional access.
        /// </summary>
        public CurrencyCode Currency { get; set; } = null!;
        /// <summary>
        /// Null means the row is still pending. The first phase that fails or plans the row sets
        /// it, and all later phases skip the row.
        /// </summary>
        public ImportRowAction? Action { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Filled in AssignKeys and left empty for rows that failed validation.
        /// </summary>
        public string CustomerKey { get; set; } = string.Empty;
        public string InvoiceKey { get; set; } = string.Empty;
        public CustomerResolution? Customer { get; set; }

        /// <summary>
        /// Overwrites any earlier action and message, so the last call wins.
        /// </summary>
        public void Fail(ImportRowAction action, string message)
        {
            Action = action;
            Message = message;
        }
    }

    /// <summary>Inhaltssignatur einer Zeile – zur Unterscheidung echter Duplikate von widersprüchlichen Zeilen.</summary>
    private sealed record RowContent(
        string? ExternalCustomerId, string CustomerName, string? Email,
        string? ExternalInvoiceId, string InvoiceNumber,
        DateOnly? InvoiceDate, DateOnly DueDate, decimal? OriginalAmount, decimal OpenAmount,
        string? Currency, string? SourceStatus);

    private sealed partial class PlanningRun
    {
        private readonly ImportPlanInput _input;
        private readonly SourceKey _source;
        /// <summary>
        /// Holds all rows in source line order. Rows are never removed; they are only marked
        /// through Action.
        /// </summary>
        private readonly List<Row> _rows;
        /// <summary>
        /// Build appends these after the line-sorted file rows, outside that sort.
        /// </summary>
        private readonly List<ImportPreviewRow> _previewRows = [];
        /// <summary>
        /// One CustomerResolution per CustomerKey, filled by ResolveCustomers and shared by all
        /// rows of that key through Row.Customer. Flags set while planning one row are therefore
        /// visible when the others are planned and in Build.
        /// </summary>
        private readonly Dictionary<string, CustomerResolution> _customers = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the first case per invoice id; FindUpdateConflict only checks whether a case is
        /// present.
        /// </summary>
        private readonly Dictionary<Guid, ReceivableCase> _casesByInvoice;
        /// <summary>
        /// Ids of existing invoices referenced by any row, including rows that end as conflicts. It
        /// is filled during ResolveInvoices, before the snapshot check runs.
        /// </summary>
        private readonly HashSet<Guid> _identifiedInvoices = [];
        /// <summary>
        /// The planned output lists are filled in row order and handed to ImportPlan as they are.
        /// </summary>
        private readonly List<PlannedNewInvoice> _newInvoices = [];
        private readonly List<PlannedInvoiceUpdate> _invoiceUpdates = [];
        private readonly List<PlannedMissingInvoice> _missing = [];

        public PlanningRun(ImportPlanInput input)
        {
            _input = input;
            _source = input.Source;
            // Each item is normalized once up front. OrderBy is stable, so rows with the same line
            // number, or with none, keep their input order.
            _rows = input.ReadResult.Items.Select(item => new Row { Item = Normalize(item) })
                .OrderBy(r => r.Line ?? int.MaxValue).ToList();
            // When several cases share an invoice, the first one in input order is kept; the
            // duplicates do not throw.
            _casesByInvoice = input.Cases.GroupBy(c => c.InvoiceId)
                .ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// The phase order matters. Keys depend on validated, trimmed values, and the consistency
        /// and duplicate checks need those keys. Content needs the currency set during validation,
        /// and invoice resolution reads the Row.Customer set by customer resolution.
        /// </summary>
        public ImportPlan Execute()
        {
            // Phase 1: Werteprüfung je Zeile (unabhängig von anderen Zeilen).
            foreach (Row row in _rows)
            {
                ValidateRow(row);
            }

            // Phase 2: Schlüssel und Konsistenz innerhalb der Datei.
            AssignKeys();
            // Runs before the duplicate check, so rows with contradictory customer data are
            // already out of the duplicate groups.
            CheckCustomerConsistency();
            CheckInFileDuplicates();

            // Phase 3: Kundenauflösung, Rechnungsauflösung und deren Vorschlag.
            ResolveCustomers();
            // Relies on every pending row having a Row.Customer, which ResolveCustomers assigns to
            // all rows it groups.
            ResolveInvoices();

            // Phase 4: Nicht identifizierte Bestandsrechnungen (reine Prüfung, siehe Plan).
            if (_input.Mode == ImportMode.CompleteOpenItemsSnapshot)
            {
                // Runs only in complete-snapshot mode, after invoice resolution has filled the
                // identified-invoice set.
                DetectMissingInvoices();
            }

            return Build();
        }

        /// <summary>
        /// Required names become empty instead of null, so ValidateFields can test Length, while
        /// optional fields go through Optional. The with expression copies amounts, dates and
        /// CurrencyIsProfileDefault unchanged.
        /// </summary>
        private static SourceOpenItem Normalize(SourceOpenItem item) => item with
        {
            ExternalCustomerId = Optional(item.ExternalCustomerId),
            CustomerName = item.CustomerName?.Trim() ?? string.Empty,
            CustomerEmail = Optional(item.CustomerEmail),
            ExternalInvoiceId = Optional(item.ExternalInvoiceId),
            InvoiceNumber = item.InvoiceNumber?.Trim() ?? string.Empty,
            Currency = Optional(item.Currency),
            SourceStatus = Optional(item.SourceStatus)
        };

        /// <summary>
        /// Example: "  DE-17 " becomes "DE-17", and both "   " and null become null.
        /// </summary>
        private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Prefixes a message with the field's display name, so every validation message names its
        /// column.
        /// </summary>
        private static string Field(ImportField field, string message) =>
            $"{ImportFieldInfo.DisplayName(field)}: {message}";

        private void ValidateRow(Row row)
        {
            SourceOpenItem item = row.Item;
            // Only the first failing check is reported, so a row with several problems shows a
            // single message.
            string? error = ValidateFields(item, out CurrencyCode? currency);
            if (error != null)
            {
                row.Fail(ImportRowAction.Invalid, error);
                return;
            }

            // Non-null here because ValidateFields returns null only after CurrencyCode.From has
            // succeeded.
            row.Currency = currency!;
        }

        /// <summary>Prüft die Werteformate einer Zeile bis zur ersten Problemstelle (Werte sind hier bereits getrimmt).</summary>
        private string? ValidateFields(SourceOpenItem item, out CurrencyCode? currency)
        {
            // Cleared first so that every early return leaves currency null.
            currency = null;
            if (item.CustomerName.Length == 0)
            {
                return Field(ImportField.CustomerName, "Pflichtwert fehlt.");
            }

            // Length limits apply to the already trimmed values.
            if (item.CustomerName.Length > 200)
            {
                return Field(ImportField.CustomerName, $"höchstens {ImportTexts.Number(200)} Zeichen.");
            }

            if (item.InvoiceNumber.Length == 0)
            {
                return Field(ImportField.InvoiceNumber, "Pflichtwert fehlt.");
            }

            if (item.InvoiceNumber.Length > 64)
            {
                return Field(ImportField.InvoiceNumber, $"höchstens {ImportTexts.Number(64)} Zeichen.");
            }

            // The customer id is checked before the invoice id, and ?? stops at the first problem
            // found.
            string? idProblem = ValidateExternalId(item.ExternalCustomerId, 100, ImportField.ExternalCustomerId)
                ?? ValidateExternalId(item.ExternalInvoiceId, 100, ImportField.ExternalInvoiceId);
            if (idProblem != null)
            {
                return idProblem;
            }

            // The email is optional; only a value that is present must pass the domain
            // plausibility check.
            if (item.CustomerEmail is { } email && !Customer.IsPlausibleEmail(email))
            {
                return Field(ImportField.CustomerEmail, "ungültige E-Mail-Adresse.");
            }

            if (item.OpenAmount < 0)
            {
                return Field(ImportField.OpenAmount, "negative Beträge (z. B. Gutschriften) werden nicht unterstützt.");
            }

            // A null original amount does not match the pattern, so a missing value passes.
            if (item.OriginalAmount is < 0)
            {
                return Field(ImportField.OriginalAmount, "negative Beträge (z. B. Gutschriften) werden nicht unterstützt.");
            }

            // Example: open 120 with original 100 is rejected, and open 100 with original 100
            // passes. Without an original amount, any non-negative open amount passes.
            if (item.OriginalAmount is { } original && item.OpenAmount > original)
            {
                return Field(ImportField.OpenAmount,
                    "größer als der Ursprungsbetrag – bitte Daten bzw. Spaltenzuordnung prüfen.");
            }

            // An invoice date equal to the due date is allowed; only a later invoice date fails.
            if (item.InvoiceDate is { } invoiceDate && invoiceDate > item.DueDate)
            {
                return Field(ImportField.InvoiceDate, "liegt nach der Fälligkeit.");
            }

            if (item.SourceStatus is { Length: > 100 })
            {
                return Field(ImportField.SourceStatus, $"höchstens {ImportTexts.Number(100)} Zeichen.");
            }

            // Null here means the item had no currency left after trimming.
            if (item.Currency == null)
            {
                return Field(ImportField.Currency, "fehlt (keine Währungsspalte und kein Profilstandard).");
            }

            try
            {
                // The domain parser decides what counts as a valid code, and its exception becomes
                // the row message.
                currency = CurrencyCode.From(item.Currency);
            }
            catch (DomainRuleViolationException)
            {
                return Field(ImportField.Currency, $"„{item.Currency}“ ist kein gültiger ISO-4217-Code.");
            }

            return null;
        }

        /// <summary>
        /// Null passes because external ids are optional.
        /// </summary>
        private string? ValidateExternalId(string? value, int maxLength, ImportField field)
        {
            if (value == null)
            {
                return null;
            }

            // The length is checked before the domain call, so an over-long value gets the uniform
            // length message.
            if (value.Length > maxLength)
            {
                return Field(field, $"höchstens {ImportTexts.Number(maxLength)} Zeichen.");
            }

            try
            {
                // The reference is built only to run the domain checks for this source, and the
                // result is discarded.
                ExternalReference.Create(_source, value);
            }
            catch (DomainRuleViolationException exception)
            {
                return Field(field, exception.Message);
            }

            return null;
        }

        /// <summary>Zeilen, die noch weiter geprüft werden (weder aussortiert noch als Duplikat eingestuft).</summary>
        private IEnumerable<Row> Pending => _rows.Where(r => r.Action == null);

        /// <summary>
        /// Keys are plain strings and are compared ordinally everywhere in this class.
        /// </summary>
        private void AssignKeys()
        {
            foreach (Row row in Pending)
            {
                // Example: external id K-7 gives "id:K-7"; without an external id, " Acme  gmbh"
                // gives "name:ACME GMBH".
                row.CustomerKey = row.Item.ExternalCustomerId != null
                    ? "id:" + row.Item.ExternalCustomerId
                    : "name:" + NormalizeName(row.Item.CustomerName);
                // An external invoice id keys the invoice on its own, across customers. Otherwise
                // the key combines the customer key with the case-sensitive invoice number, e.g.
                // "n:name:ACME GMBH|R-1". Because of the x:/n: prefix, the rows of one group
                // either all have an external invoice id or all lack one.
                row.InvoiceKey = row.Item.ExternalInvoiceId != null
                    ? "x:" + row.Item.ExternalInvoiceId
                    : "n:" + row.CustomerKey + "|" + row.Item.InvoiceNumber;
            }
        }

        /// <summary>Widersprüchliche Stammdaten für denselben Kunden – ein solcher Kunde wird nicht angelegt.</summary>
        private void CheckCustomerConsistency()
        {
            // ToList materializes the groups before any row is failed inside the loop.
            foreach (IGrouping<string, Row> group in Pending.GroupBy(r => r.CustomerKey, StringComparer.Ordinal)
                .ToList())
            {
                List<Row> rows = group.ToList();
                // For name keys every row normalizes to the key's own name, so this count can
                // exceed 1 only for rows sharing an external customer id.
                int names = rows.Select(r => NormalizeName(r.Item.CustomerName)).Distinct(StringComparer.Ordinal).Count();
                int emails = rows.Select(r => r.Item.CustomerEmail).OfType<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                string? problem = null;
                // A name conflict takes precedence over an email conflict, so each group gets one
                // message and all its rows fail with it.
                if (names > 1)
                {
                    problem = $"Widersprüchliche Kundennamen für dieselbe externe Kunden-ID " +
                              $"(Zeilen {ImportTexts.Lines(rows.Select(r => r.Line))}).";
                }
                else if (emails > 1)
                {
                    problem = $"Widersprüchliche E-Mail-Adressen für denselben Kunden " +
                              $"(Zeilen {ImportTexts.Lines(rows.Select(r => r.Line))}).";
                }

                if (problem != null)
                {
                    foreach (Row row in rows)
                    {
                        row.Fail(ImportRowAction.Conflict, problem);
                    }
                }
            }
        }

        /// <summary>Doppelte Kombination aus Kunde und Rechnungsnummer innerhalb derselben Datei.</summary>
        private void CheckInFileDuplicates()
        {
            // Only invoice keys with more than one pending row are examined.
            foreach (IGrouping<string, Row> group in Pending.GroupBy(r => r.InvoiceKey, StringComparer.Ordinal)
                .Where(g => g.Count() > 1).ToList())
            {
                // Sorting by line makes the earliest line the one that is kept when all rows are
                // identical.
                List<Row> rows = group.OrderBy(r => r.Line ?? int.MaxValue).ToList();
                string lines = ImportTexts.Lines(rows.Select(r => r.Line));
                // Checking the first row is enough, because the key prefix guarantees that all
                // rows agree on having an external invoice id.
                if (rows[0].Item.ExternalInvoiceId == null)
                {
                    // Ohne externe ID hängt die Zuordnung von der Rechnungsnummer ab; mehrere gleichartige Zeilen
                    // (z. B. Positionen) sind so nicht eindeutig unterscheidbar – lieber abbrechen als falsch buchen.
                    string message = $"Mehrere Zeilen mit Rechnungsnummer „{rows[0].Item.InvoiceNumber}“ für denselben Kunden " +
                                     $"ohne externe Rechnungs-ID (Zeilen {lines}) – nicht eindeutig unterscheidbar (z. B. mehrere Positionen). " +
                                     $"Bitte eine externe Rechnungs-/Positions-ID zuordnen.";
                    foreach (Row row in rows)
                    {
                        row.Fail(ImportRowAction.Conflict, message);
                    }

                    continue;
                }

                // Content uses the normalized name, the upper-cased email and the currency value,
                // so rows that differ only in case or spacing there count as identical.
                // CurrencyIsProfileDefault is not compared.
                RowContent first = Content(rows[0]);
                if (rows.Skip(1).All(r => Content(r) == first))
                {
                    // Only the later rows are marked; the first one stays pending and is resolved
                    // normally.
                    foreach (Row duplicate in rows.Skip(1))
                    {
                        duplicate.Fail(ImportRowAction.DuplicateRow,
                            $"Identisch mit Zeile {ImportTexts.Lines([rows[0].Line])} – übersprungen.");
                    }
                }
                else
                {
                    // Any difference in the compared content fails every row of the group,
                    // including the first.
                    string message = $"Widersprüchliche Zeilen für dieselbe externe Rechnungs-ID " +
                                     $"(Zeilen {lines}); es wird keine Zeile übernommen.";
                    foreach (Row row in rows)
                    {
                        row.Fail(ImportRowAction.Conflict, message);
                    }
                }
            }
        }

        /// <summary>
        /// Every row that reaches this point has been validated, so Row.Currency is set.
        /// </summary>
        private static RowContent Content(Row row) => new(
            row.Item.ExternalCustomerId, NormalizeName(row.Item.CustomerName),
            row.Item.CustomerEmail?.ToUpperInvariant(),
            row.Item.ExternalInvoiceId, row.Item.InvoiceNumber, row.Item.InvoiceDate,
            row.Item.DueDate, row.Item.OriginalAmount, row.Item.OpenAmount, row.Currency?.Value,
            row.Item.SourceStatus);

        /// <summary>
        /// Kundenauflösung: exakter Treffer über die externe Kunden-ID, sonst genau ein Treffer kundenübergreifenden
        /// Namensabgleichs ohne externe Kunden-ID. Mehrdeutige oder kollidierende Treffer werden nie geraten.
        /// </summary>
        private void ResolveCustomers()
        {
            // When several existing customers share an external id, the first one in input order
            // wins.
            Dictionary<string, Customer> byExternalId = _input.Customers
                .Where(c => c.ExternalCustomerId != null)
                .GroupBy(c => c.ExternalCustomerId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Each name bucket is ordered by Id, so the candidate order is the same on every run.
            Dictionary<string, List<Customer>> byName = _input.Customers
                .GroupBy(c => NormalizeName(c.Name), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Id).ToList(), StringComparer.Ordinal);

            // Builds one resolution per customer key, shared by every row of that key.
            foreach (IGrouping<string, Row> group in Pending.GroupBy(r => r.CustomerKey, StringComparer.Ordinal).ToList())
            {
                List<Row> rows = group.ToList();
                SourceOpenItem sample = rows[0].Item;
                // Name is the ordinal minimum of the row names, so the choice does not depend on
                // row order; e.g. "ACME GmbH" and "Acme GmbH" give "ACME GmbH" because 'C' sorts
                // before 'c'. Email is the ordinal minimum of the present emails, or null when
                // there are none.
                var resolution = new CustomerResolution
                {
                    Key = group.Key,
                    Name = rows.Select(r => r.Item.CustomerName).Min(StringComparer.Ordinal)!,
                    ExternalId = sample.ExternalCustomerId,
                    Email = rows.Select(r => r.Item.CustomerEmail).OfType<string>().Min(StringComparer.Ordinal)
                };

                // Candidates come from the first row's normalized name; after the consistency
                // check, all rows of the group share it.
                List<Customer> candidates = byName.GetValueOrDefault(NormalizeName(sample.CustomerName)) ?? [];
                // With an external id, an exact id match is tried first. Failing that, a same-name
                // customer without an external id blocks creation, while same-name customers
                // carrying other external ids do not.
                if (sample.ExternalCustomerId is { } externalId)
                {
                    if (byExternalId.TryGetValue(externalId, out Customer? existing))
                    {
                        // Renaming is allowed only on an external-id match, where the file
                        // supplies the name.
                        SetExisting(resolution, existing, allowRename: true);
                    }
                    else if (candidates.Any(c => c.ExternalCustomerId == null))
                    {
                        Conflict(resolution,
                            "Ein Kunde mit gleichem Namen ohne externe Kunden-ID ist bereits vorhanden – Zuordnung nicht eindeutig.");
                    }
                    else
                    {
                        SetNew(resolution);
                    }
                }
                else if (candidates.Count > 1)
                {
                    // More than one same-name customer is a conflict, whether or not those
                    // customers have external ids.
                    Conflict(resolution,
                        $"Mehrdeutig: {ImportTexts.Number(candidates.Count)} vorhandene Kunden mit diesem Namen – ohne externe Kunden-ID ist keine sichere Zuordnung möglich.");
                }
                else if (candidates.Count == 1 && candidates[0].ExternalCustomerId != null)
                {
                    Conflict(resolution,
                        "Ein Kunde mit diesem Namen ist nur mit externer Kunden-ID vorhanden; die Zeile hat keine externe Kunden-ID.");
                }
                else if (candidates.Count == 1)
                {
                    Customer match = candidates[0];
                    // With allowRename false, the stored spelling is kept even when the file
                    // differs in case or spacing.
                    SetExisting(resolution, match, allowRename: false);
                    resolution.MatchedByNameOnly = true;
                    // EmailConfirmed requires both addresses to be present and equal ignoring
                    // case; PlanNew uses it to decide whether a name-only match may receive new
                    // invoices.
                    resolution.EmailConfirmed = resolution.Email is { } emailS && match.Email is { } emailE
                        && string.Equals(emailS, emailE, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // No candidate at all, so a new customer is tried.
                    SetNew(resolution);
                }

                // Conflicts are stored too, so every key is present; Build filters by Kind later.
                _customers[group.Key] = resolution;
                foreach (Row row in rows)
                {
                    row.Customer = resolution;
                    // A failed resolution fails every row of the key. Invalid comes from the
                    // domain check in SetNew, and Conflict comes from the matching rules.
                    if (resolution.Kind is CustomerResolutionKind.Conflict or CustomerResolutionKind.Invalid)
                    {
                        row.Fail(resolution.Kind == CustomerResolutionKind.Invalid
                            ? ImportRowAction.Invalid
                            : ImportRowAction.Conflict, resolution.Problem!);
                    }
                }
            }
        }

        private static void Conflict(CustomerResolution resolution, string problem)
        {
            resolution.Kind = CustomerResolutionKind.Conflict;
            resolution.Problem = problem;
        }

        private void SetNew(CustomerResolution resolution)
        {
            try
            {
                // Customer.Create runs only to apply the domain rules to name, external id and
                // email. The created customer is discarded, and Build describes it through
                // PlannedNewCustomer instead.
                Customer.Create(resolution.Name, _source, resolution.ExternalId, resolution.Email, _input.NowUtc);
                resolution.Kind = CustomerResolutionKind.New;
            }
            catch (DomainRuleViolationException exception)
            {
                // A rejected customer becomes Invalid rather than Conflict, so its rows are later
                // shown as Invalid.
                resolution.Kind = CustomerResolutionKind.Invalid;
                resolution.Problem = $"Kunde: {exception.Message}";
            }
        }

        private static void SetExisting(CustomerResolution resolution, Customer existing, bool allowRename)
        {
            resolution.Kind = CustomerResolutionKind.Existing;
            resolution.Existing = existing;
            // The comparison is ordinal, so a difference only in case also plans a rename.
            if (allowRename && !string.Equals(existing.Name, resolution.Name, StringComparison.Ordinal))
            {
                resolution.NewName = resolution.Name;
            }

            // A file email is only added to a customer that has none. A different existing address
            // is kept and merely noted, and an address equal ignoring case needs nothing.
            if (resolution.Email is { } email)
            {
                if (existing.Email == null)
                {
                    resolution.EmailToAssign = email;
                }
                else if (!string.Equals(existing.Email, email, StringComparison.OrdinalIgnoreCase))
                {
                    resolution.EmailNote =
                        $"Abweichende E-Mail in der Datei ({email}); die vorhandene Adresse ({existing.Email}) wird nicht überschrieben – bitte prüfen.";
                }
            }
        }

        /// <summary>
        /// Rechnungsauflösung je Kunde: exakter Treffer über die externe Rechnungs-ID, sonst genau ein Treffer
        /// natürlicher Schlüssel (Kunde + Rechnungsnummer) ohne externe Rechnungs-ID. Gleichnamige Kunden werden
        /// über die bereits ermittelten Bestandskundenkennungen getrennt – der einfache Schlüssel
        /// Kunde+Rechnungsnummer ist nur bei eindeutig aufgelöstem Kunden belastbar.
        /// </summary>
        private void ResolveInvoices()
        {
            // Takes the first invoice per external id in input order. The lookup spans all
            // customers, so the customer check below catches ids that belong to someone else.
            Dictionary<string, Invoice> byExternalId = _input.Invoices
                .Where(i => i.ExternalInvoiceId != null)
                .GroupBy(i => i.ExternalInvoiceId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // The natural key is customer id plus invoice number, compared with default ordinal
            // string equality, and each list is ordered by Id.
            Dictionary<(Guid CustomerId, string Number), List<Invoice>> natural = _input.Invoices
                .GroupBy(i => (i.CustomerId, i.InvoiceNumber))
                .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Id).ToList());

            // Decisions are collected first and applied only after all rows are seen. That way,
            // two rows pointing at the same existing invoice can both be rejected, rather than the
            // first being planned.
            var decided = new List<(Row Row, Invoice? Invoice, bool NaturalMatch)>();
            // ToList fixes the pending set before rows are failed inside the loop.
            foreach (Row row in Pending.ToList())
            {
                // Null for new customers, which leaves byNumber empty and rules out any natural
                // match.
                Guid? customerId = row.Customer!.Existing?.Id;
                List<Invoice> byNumber = customerId is { } id
                    ? natural.GetValueOrDefault((id, row.Item.InvoiceNumber)) ?? []
                    : [];

                if (row.Item.ExternalInvoiceId is { } externalId)
                {
                    if (byExternalId.TryGetValue(externalId, out Invoice? invoice))
                    {
                        IdentifyInvoice(invoice);
                        // Also true when the row's customer is new, since a null id never equals
                        // an invoice's customer id. The invoice is identified before this check,
                        // so it counts as seen even if the row fails.
                        if (invoice.CustomerId != customerId)
                        {
                            row.Fail(ImportRowAction.Conflict,
                                $"Die Rechnung mit externer ID „{externalId}“ ist bereits einem anderen Kunden zugeordnet.");
                        }
                        else
                        {
                            decided.Add((row, invoice, false));
                        }
                    }
                    else if (byNumber.Any(i => i.ExternalInvoiceId == null))
                    {
                        // Marks every invoice with this number for the customer as identified, not
                        // only those without an external id.
                        byNumber.ForEach(i => IdentifyInvoice(i));
                        row.Fail(ImportRowAction.Conflict,
                            $"Eine Rechnung „{row.Item.InvoiceNumber}“ ohne externe ID ist bereits vorhanden – Zuordnung nicht eindeutig.");
                    }
                    else
                    {
                        // Reached when there is no id match and only invoices with other external
                        // ids share the number. A new invoice is planned, and those other invoices
                        // are not marked identified.
                        decided.Add((row, null, false));
                    }
                }
                else
                {
                    // Without an external id, only invoices lacking one can match, and every
                    // invoice under the number is marked identified whatever the outcome.
                    List<Invoice> withoutExternalId = byNumber.Where(i => i.ExternalInvoiceId == null).ToList();
                    byNumber.ForEach(i => IdentifyInvoice(i));
                    // Example: the customer has R-1 without an external id and R-1 with external
                    // id E9. withoutExternalId holds one entry, so the row matches that invoice by
                    // natural key.
                    if (withoutExternalId.Count == 1)
                    {
                        decided.Add((row, withoutExternalId[0], true));
                    }
                    else if (withoutExternalId.Count > 1)
                    {
                        row.Fail(ImportRowAction.Conflict,
                            $"Mehrdeutig: {ImportTexts.Number(withoutExternalId.Count)} vorhandene Rechnungen „{row.Item.InvoiceNumber}“ für diesen Kunden – es wird keine ausgewählt.");
                    }
                    else if (byNumber.Count > 0)
                    {
                        // Every same-number invoice carries an external id, while the row has
                        // none.
                        row.Fail(ImportRowAction.Conflict,
                            $"Vorhandene Rechnung „{row.Item.InvoiceNumber}“ hat eine externe ID; die Zeile hat keine – Zuordnung nicht eindeutig.");
                    }
                    else
                    {
                        // Also reached for new customers, whose byNumber is always empty.
                        decided.Add((row, null, false));
                    }
                }
            }

            // Mehrere Zeilen für dieselbe vorhandene Rechnung sind nicht eindeutig zuordenbar.
            Dictionary<Guid, string> duplicateLines = decided.Where(d => d.Invoice != null)
                .GroupBy(d => d.Invoice!.Id).Where(g => g.Count() > 1)
                .ToDictionary(g => g.Key, g => ImportTexts.Lines(g.Select(d => d.Row.Line)));

            // Runs in row order, so the planned lists follow source line order.
            foreach ((Row row, Invoice? invoice, bool naturalMatch) in decided)
            {
                if (invoice == null)
                {
                    PlanNew(row);
                }
                else if (duplicateLines.TryGetValue(invoice.Id, out string? lines))
                {
                    // Already identified in the loop above; adding it again leaves the set
                    // unchanged.
                    IdentifyInvoice(invoice);
                    row.Fail(ImportRowAction.Conflict,
                        $"Mehrere Zeilen (Zeilen {lines}) verweisen auf dieselbe vorhandene Rechnung – es wird keine übernommen.");
                }
                else
                {
                    // naturalMatch turns on the stricter plausibility checks in
                    // FindUpdateConflict.
                    PlanUpdate(row, invoice, naturalMatch);
                }
            }
        }

        private void PlanNew(Row row)
        {
            SourceOpenItem item = row.Item;
            try
            {
                // The version-7 id only feeds the trial Invoice.Create and is not carried into the
                // plan.
                Guid id = Guid.CreateVersion7(_input.NowUtc);
                Invoice.Create(id, item.InvoiceNumber, _source, item.ExternalInvoiceId, item.InvoiceDate,
                    item.DueDate, item.OriginalAmount is { } o ? new Money(o, row.Currency) : null,
                    new Money(item.OpenAmount, row.Currency), item.SourceStatus, _input.NowUtc);
            }
            catch (DomainRuleViolationException exception)
            {
                row.Fail(ImportRowAction.Invalid, $"Datensatz: {exception.Message}");
                return;
            }

            CustomerResolution customer = row.Customer!;
            // The domain check runs first, so an invalid row is reported as Invalid even for an
            // unconfirmed name-only customer.
            if (customer.MatchedByNameOnly && !customer.EmailConfirmed)
            {
                // Ohne externe Kunden-ID kann ein anderer gleichnamiger Kunde mit derselben Rechnungsnummer
                // gemeint sein; die Datei stellt keinen Rückbezug bereit – lieber unterscheiden als falsch buchen.
                row.Fail(ImportRowAction.Conflict,
                    $"Neue Rechnung für „{customer.Existing!.Name}“: Der Kunde ist ohne externe Kunden-ID nur über den Namen erkennbar; ein anderer, gleichnamiger Kunde ist nicht auszuschließen. Ohne Kunden-ID wird eine neue Rechnung nur bei übereinstimmender E-Mail-Adresse zugeordnet – bitte die Kundennummer im Mapping zuordnen.");
                return;
            }

            // Marks the shared resolution, which lets Build emit the customer changes planned for
            // it.
            customer.IsUsed = true;
            // |= keeps the flag once an earlier row of the same customer has set it; Existing
            // customers never get it.
            customer.HasNewInvoice |= customer.Kind == CustomerResolutionKind.New;
            // An open amount of exactly 0 means the source already reports the invoice as paid.
            var messages = new List<string>
                { item.OpenAmount == 0m ? "Neue Rechnung, bereits bezahlt (offener Betrag 0) – Vorgang wird abgeschlossen." : "Neue Rechnung mit Forderungsvorgang." };
            // Without an original amount, the message states that the open amount stands in for
            // it.
            if (item.OriginalAmount == null)
            {
                messages.Add("Ursprungsbetrag = offener Betrag (keine Angabe in der Datei).");
            }

            row.Action = ImportRowAction.NewInvoice;
            row.Message = string.Join(" ", messages);
            // An existing customer is referenced by its id and a new one by its key, which matches
            // PlannedNewCustomer.Key; the other reference stays null.
            _newInvoices.Add(new PlannedNewInvoice(row.Line,
                customer.Existing?.Id,
                customer.Kind == CustomerResolutionKind.New ? customer.Key : null, item, row.Currency));
        }

        private void PlanUpdate(Row row, Invoice invoice, bool naturalMatch)
        {
            // Marks the invoice as identified even if the row then ends in a conflict.
            IdentifyInvoice(invoice);
            SourceOpenItem item = row.Item;
            CurrencyCode currency = row.Currency;

            // A conflict ends planning for the row before any change list is built, and the
            // customer is not marked used.
            string? conflict = FindUpdateConflict(item, currency, invoice, naturalMatch);
            if (conflict != null)
            {
                row.Fail(ImportRowAction.Conflict, conflict);
                return;
            }

            var changes = new List<string>();
            // The invoice number can change only on an external-id match, because a natural match
            // already implies equal numbers.
            bool invoiceNumberChange = !naturalMatch && !string.Equals(item.InvoiceNumber, invoice.InvoiceNumber, StringComparison.Ordinal);
            if (invoiceNumberChange)
            {
                changes.Add($"Rechnungsnummer {invoice.InvoiceNumber} → {item.InvoiceNumber}");
            }

            // A missing file date never clears the stored date.
            if (item.InvoiceDate is { } newDate && newDate != invoice.InvoiceDate)
            {
                changes.Add($"Rechnungsdatum {ImportTexts.Date(invoice.InvoiceDate)} → {ImportTexts.Date(newDate)}");
            }

            // Always compared, because the due date is required in every row.
            if (item.DueDate != invoice.DueDate)
            {
                changes.Add($"Fälligkeit {ImportTexts.Date(invoice.DueDate)} → {ImportTexts.Date(item.DueDate)}");
            }

            // Only derived original amounts are touched, since recorded ones were checked in
            // FindUpdateConflict. An equal value still adds a 'confirmed' entry: with derived 100
            // and file 100, the row becomes an update rather than unchanged.
            if (item.OriginalAmount is { } newOriginal && invoice.OriginalAmountIsDerived)
            {
                changes.Add(newOriginal == invoice.OriginalAmount.Amount
                    ? "Ursprungsbetrag bestätigt"
                    : $"Ursprungsbetrag {ImportTexts.Amount(invoice.OriginalAmount.Amount, currency.Value)} → {ImportTexts.Amount(newOriginal, currency.Value)} (bisher abgeleitet)");
            }

            // A missing file status never clears the stored one.
            if (item.SourceStatus is { } newStatus && !string.Equals(newStatus, invoice.SourceStatus, StringComparison.Ordinal))
            {
                changes.Add($"Status (Quelle) „{invoice.SourceStatus ?? "–"}“ → „{newStatus}“ (nur informativ)");
            }

            // A missing-since timestamp means the invoice had been flagged as missing, so its
            // reappearance counts as a change.
            bool wasMissing = invoice.MissingFromSourceSinceUtc != null;
            if (wasMissing)
            {
                changes.Add("wieder im OP-Bestand enthalten");
            }

            // Example: stored open 100, file open 0 and not paid gives markPaid and action
            // MarkPaid. With file open 80 instead, the change is a plain 100 → 80. A paid invoice
            // with file open 0 adds nothing, since a positive open amount on it was already a
            // conflict.
            bool markPaid = !invoice.IsPaid && item.OpenAmount == 0m;
            if (markPaid)
            {
                changes.Add($"Offener Betrag {ImportTexts.Amount(invoice.OpenAmount.Amount, currency.Value)} → 0 (bezahlt laut Quelle)");
            }
            else if (!invoice.IsPaid && item.OpenAmount != invoice.OpenAmount.Amount)
            {
                changes.Add($"Offener Betrag {ImportTexts.Amount(invoice.OpenAmount.Amount, currency.Value)} → {ImportTexts.Amount(item.OpenAmount, currency.Value)}");
            }

            // Set before the unchanged return, so customer updates are planned even when the
            // invoice stays as it is.
            row.Customer!.IsUsed = true;
            if (changes.Count == 0)
            {
                row.Action = ImportRowAction.Unchanged;
                row.Message = "Unverändert.";
                return;
            }

            // MarkPaid wins over UpdatedInvoice when other fields change as well; the change list
            // still carries all of them.
            row.Action = markPaid ? ImportRowAction.MarkPaid : ImportRowAction.UpdatedInvoice;
            row.Message = string.Join("; ", changes) + ".";
            _invoiceUpdates.Add(new PlannedInvoiceUpdate(row.Line, invoice.Id, item, currency, invoiceNumberChange,
                markPaid, changes));
        }

        /// <summary>Prüft einen Rechnungs-Treffer auf Widersprüche; sonst <c>null</c>.</summary>
        private string? FindUpdateConflict(SourceOpenItem item, CurrencyCode currency, Invoice invoice, bool naturalMatch)
        {
            // The checks run in a fixed order, and the first hit is returned.
            if (currency != invoice.Currency)
            {
                return $"Währung abweichend (vorhanden {invoice.Currency.Value}, Datei {currency.Value}); Währungen werden nie umgerechnet oder geändert.";
            }

            // Bei der Zuordnung über Kunde und Rechnungsnummer ist das Rechnungsdatum die wichtigste
            // Plausibilitätsgrenze: ein abweichendes Datum spricht für eine andere Rechnung.
            if (naturalMatch && item.InvoiceDate is { } date && invoice.InvoiceDate is { } storedDate && date != storedDate)
            {
                // Applies only when both dates exist; a missing date on either side skips this
                // check.
                return $"Gleiche Rechnungsnummer, aber abweichendes Rechnungsdatum ({ImportTexts.Date(storedDate)} / {ImportTexts.Date(date)}) – möglicherweise eine andere Rechnung.";
            }

            // Übereinstimmender Kunde und Rechnungsnummer ohne externe ID genügen für eine Rückführung nur, wenn die
            // Fälligkeit übereinstimmt und der offene Betrag nicht gewachsen ist. Andernfalls liegt wahrscheinlich eine
            // andere Position unter derselben Nummer vor; mehrere Zeilen derselben Position sind seit der Prüfung oben
            // ausgeschlossen. Solche Zeilen werden als Konflikt markiert – die Prüfung trifft sonst einzige Kandidaten:
            // Waren mehrere solcher Bestandsrechnungen vorhanden, gab es den Konflikt dort schon.
            if (naturalMatch && item.DueDate != invoice.DueDate)
            {
                return $"Gleiche Rechnungsnummer ohne externe ID, aber abweichende Fälligkeit ({ImportTexts.Date(invoice.DueDate)} / {ImportTexts.Date(item.DueDate)}) – möglicherweise eine andere Position. Bitte eine externe Rechnungs-/Positions-ID zuordnen.";
            }

            // Applies only to unpaid invoices matched by natural key. On an external-id match the
            // open amount may rise, limited by the original-amount checks below; e.g. stored open
            // 50 with file open 60 conflicts here only for a natural match.
            if (naturalMatch && !invoice.IsPaid && item.OpenAmount > invoice.OpenAmount.Amount)
            {
                return $"Gleiche Rechnungsnummer ohne externe ID, aber höherer offener Betrag ({ImportTexts.Amount(invoice.OpenAmount.Amount, currency.Value)} / {ImportTexts.Amount(item.OpenAmount, currency.Value)}) – möglicherweise eine andere Position. Bitte eine externe Rechnungs-/Positions-ID zuordnen.";
            }

            // Erfasste (also nicht abgeleitete) Werte werden nie überschrieben; ein stärker abweichender offener
            // Betrag wird als Widerspruch behandelt statt still zu übernehmen (Festlegung Arbeitspaket 8).
            if (item.OriginalAmount is { } original && !invoice.OriginalAmountIsDerived
                && original != invoice.OriginalAmount.Amount)
            {
                // A recorded original amount is never overwritten, so any difference is a
                // conflict.
                return $"Ursprungsbetrag weicht vom erfassten Wert ab ({ImportTexts.Amount(invoice.OriginalAmount.Amount, currency.Value)} / {ImportTexts.Amount(original, currency.Value)}); historische Werte werden nicht überschrieben.";
            }

            // Example: recorded original 100, no original in the file and file open 120 is a
            // conflict, while file open 60 passes.
            if (item.OriginalAmount == null && !invoice.OriginalAmountIsDerived && item.OpenAmount > invoice.OriginalAmount.Amount)
            {
                return $"Offener Betrag ({ImportTexts.Amount(item.OpenAmount, currency.Value)}) größer als der erfasste Ursprungsbetrag ({ImportTexts.Amount(invoice.OriginalAmount.Amount, currency.Value)}) – bitte prüfen.";
            }

            // A paid invoice is never reopened by a positive open amount.
            if (invoice.IsPaid && item.OpenAmount > 0)
            {
                return "Die Rechnung ist bereits als bezahlt erfasst; die Quelle meldet einen offenen Betrag. Bezahlte Rechnungen werden nicht automatisch wieder geöffnet.";
            }

            // Compares the file date, or the stored date when the file has none, against the new
            // due date.
            if ((item.InvoiceDate ?? invoice.InvoiceDate) is { } invoiceDate && invoiceDate > item.DueDate)
            {
                return "Das Rechnungsdatum läge nach der neuen Fälligkeit.";
            }

            // An invoice that has no case in the input blocks the update.
            if (!_casesByInvoice.ContainsKey(invoice.Id))
            {
                // Bestandsdaten ohne Forderungsvorgang wären unvollständig; lieber erst bereinigen lassen.
                return "Zur vorhandenen Rechnung fehlt der Forderungsvorgang – bitte den Support kontaktieren.";
            }

            return null;
        }

        private static void AddHint(HashSet<string> set, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                set.Add(value.Trim());
            }
        }

        /// <summary>
        /// Set semantics make repeated calls for the same invoice harmless.
        /// </summary>
        private void IdentifyInvoice(Invoice invoice) => _identifiedInvoices.Add(invoice.Id);

        private ImportPlan Build()
        {
            // A new customer is emitted only if at least one new invoice is planned for it, and
            // the list is sorted by key ordinally.
            List<PlannedNewCustomer> newCustomers = _customers.Values
                .Where(c => c.Kind == CustomerResolutionKind.New && c.HasNewInvoice)
                .OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => new PlannedNewCustomer(c.Key, c.Name, c.ExternalId, c.Email)).ToList();

            // Includes name-only matches that have an email to assign. Resolutions whose rows all
            // failed get no update.
            List<PlannedCustomerUpdate> customerUpdates = _customers.Values
                .Where(c => c.Kind == CustomerResolutionKind.Existing && c.IsUsed && c.HasUpdate)
                .OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => new PlannedCustomerUpdate(c.Existing!.Id, c.NewName, c.EmailToAssign,
                    CustomerChanges(c))).ToList();

            // Read errors from the parser become Invalid preview rows that show the raw names or
            // "–". They are merged with the planned rows and sorted by line, with null lines last.
            List<ImportPreviewRow> rowsFromFile = _input.ReadResult.Errors.Select(e => new ImportPreviewRow
            {
                LineNumber = e.SourceLineNumber,
                CustomerName = e.RawCustomerName ?? "–",
                InvoiceNumber = e.RawInvoiceNumber ?? "–",
                Action = ImportRowAction.Invalid,
                CustomerAction = ImportCustomerAction.None,
                Message = e.FieldName == null ? e.Message : $"{e.FieldName}: {e.Message}"
            }).Concat(_rows.Select(ToPreviewRow))
                .OrderBy(r => r.LineNumber ?? int.MaxValue).ToList();
            // _previewRows follow the sorted file rows and do not enter the counts.
            List<ImportPreviewRow> all = [.. rowsFromFile, .. _previewRows];

            // RowsProcessed counts every row that is neither a conflict nor invalid, duplicates
            // included. InvalidRows also includes read errors, because Count looks at
            // rowsFromFile.
            ImportBatchCounts counts = new(
                RowsRead: _input.ReadResult.RecordsRead,
                RowsProcessed: rowsFromFile.Count(r => r.Action is ImportRowAction.NewInvoice or ImportRowAction.UpdatedInvoice
                    or ImportRowAction.MarkPaid or ImportRowAction.Unchanged or ImportRowAction.DuplicateRow),
                NewCustomers: newCustomers.Count,
                UpdatedCustomers: customerUpdates.Count,
                NewInvoices: Count(ImportRowAction.NewInvoice),
                UpdatedInvoices: Count(ImportRowAction.UpdatedInvoice),
                InvoicesMarkedPaid: Count(ImportRowAction.MarkPaid),
                Unchanged: Count(ImportRowAction.Unchanged),
                DuplicateRows: Count(ImportRowAction.DuplicateRow),
                Conflicts: Count(ImportRowAction.Conflict),
                InvalidRows: Count(ImportRowAction.Invalid),
                MissingFromSnapshot: _missing.Count);

            // The token is computed from the same input collections the plan was built from.
            string dataToken = ComputeDataToken(_source, _input.Customers, _input.Invoices, _input.Cases);
            return new ImportPlan(all, newCustomers, customerUpdates, _newInvoices, _invoiceUpdates, _missing, counts, dataToken);

            int Count(ImportRowAction action) => rowsFromFile.Count(r => r.Action == action);
        }

        /// <summary>
        /// Lists the planned name and email changes for the preview and for PlannedCustomerUpdate;
        /// the email note is not part of it.
        /// </summary>
        private static IReadOnlyList<string> CustomerChanges(CustomerResolution resolution)
        {
            var changes = new List<string>();
            if (resolution.NewName is { } name)
            {
                changes.Add($"Name „{resolution.Existing!.Name}“ → „{name}“");
            }

            if (resolution.EmailToAssign is { } email)
            {
                changes.Add($"E-Mail ergänzt ({email})");
            }

            return changes;
        }

        private static ImportPreviewRow ToPreviewRow(Row row)
        {
            // A row left without an action is shown as Invalid.
            ImportRowAction action = row.Action ?? ImportRowAction.Invalid;
            CustomerResolution? customer = row.Customer;
            // Customer details are shown only for planned rows; failed rows get CustomerAction
            // None.
            bool customerRelevant =
                action is ImportRowAction.NewInvoice or ImportRowAction.UpdatedInvoice or ImportRowAction.MarkPaid or ImportRowAction.Unchanged;
            // New wins over updated, and an existing customer with no planned changes is shown as
            // Existing.
            ImportCustomerAction customerAction = customer == null || !customerRelevant ? ImportCustomerAction.None
                : customer.Kind == CustomerResolutionKind.New ? ImportCustomerAction.NewCustomer
                : customer.HasUpdate ? ImportCustomerAction.UpdatedCustomer : ImportCustomerAction.Existing;

            var messages = new List<string> { row.Message };
            if (customerRelevant && customer != null)
            {
                if (customer.Kind == CustomerResolutionKind.New)
                {
                    // Customer messages go in front of the row's own message; the email note and
                    // the currency hint go after it.
                    messages.Insert(0, "Neuer Kunde.");
                }
                else if (customer.HasUpdate)
                {
                    messages.Insert(0, $"Kunde: {string.Join("; ", CustomerChanges(customer))}.");
                }

                if (customer.EmailNote is { } note)
                {
                    messages.Add(note);
                }
            }

            // The hint appears only on planned rows whose currency came from the profile default.
            if (row.Item.CurrencyIsProfileDefault && customerRelevant)
            {
                messages.Add($"Währung {row.Currency?.Value} aus Profilstandard.");
            }

            // Empty names and numbers are shown as "–", and the currency falls back to the raw
            // value when validation produced none. Empty message parts are dropped before joining,
            // and review is required for conflicts or for planned rows with an email note.
            return new ImportPreviewRow
            {
                LineNumber = row.Line,
                CustomerName = row.Item.CustomerName.Length == 0 ? "–" : row.Item.CustomerName,
                InvoiceNumber = row.Item.InvoiceNumber.Length == 0 ? "–" : row.Item.InvoiceNumber,
                DueDate = row.Item.DueDate,
                OpenAmount = row.Item.OpenAmount,
                Currency = row.Currency?.Value ?? row.Item.Currency,
                CurrencyIsProfileDefault = row.Item.CurrencyIsProfileDefault,
                Action = action,
                CustomerAction = customerAction,
                Message = string.Join(" ", messages.Where(m => m.Length > 0)),
                RequiresReview = action == ImportRowAction.Conflict
                    || (customerRelevant && customer?.EmailNote != null)
            };
        }
    }

    /// <summary>
    /// Invalid marks a new customer rejected by the domain rules and Conflict marks a matching
    /// problem; either one fails all rows of the key.
    /// </summary>
    private enum CustomerResolutionKind
    {
        Existing,
        New,
        Conflict,
        Invalid
    }
}

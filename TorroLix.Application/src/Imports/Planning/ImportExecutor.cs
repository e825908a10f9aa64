/*
 * Applies an import plan to the domain through a unit of work that the caller commits. Execute
 * indexes the snapshot's customers and invoices by id and its cases by invoice id, then runs five
 * passes in a fixed order: new customers, customer updates, new invoices with their receivable
 * cases, invoice updates, and invoices missing from the source. New invoices may refer to
 * customers created earlier in the same run through a temporary key, so the customer pass must
 * come first. Every change shares one timestamp and the system actor, and each real change adds an
 * audit entry. The result copies the plan's counts, replacing them with the counts actually
 * applied.
 */
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Application.Common.Persistence;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// Wandelt einen <see cref="ImportPlan"/> in koordinierte Domänen-Schreibzugriffe in der übergebenen
/// Unit of Work. Diese Klasse committet selbst nicht.
/// </summary>
internal sealed class ImportExecutor
{
    /// <summary>
    /// Entity type names written into the audit entries.
    /// </summary>
    private const string CustomerEntity = "Customer";
    private const string InvoiceEntity = "Invoice";

    private readonly IUnitOfWork _unitOfWork;
    private readonly ImportDataSnapshot _snapshot;
    private readonly SourceKey _source;
    private readonly string _sourceName;
    /// <summary>
    /// One timestamp is reused for every domain change and audit entry of a run.
    /// </summary>
    private readonly DateTimeOffset _now;

    public ImportExecutor(IUnitOfWork unitOfWork, ImportDataSnapshot snapshot, SourceKey source, string sourceName, DateTimeOffset nowUtc)
    {
        _unitOfWork = unitOfWork;
        _snapshot = snapshot;
        _source = source;
        _sourceName = sourceName;
        _now = nowUtc;
    }

    /// <summary>
    /// Führt den Plan aus und liefert die Zählwerte der tatsächlich vorgenommenen Änderungen
    /// (ohne Änderung wird nichts protokolliert).
    /// </summary>
    public ImportBatchCounts Execute(ImportPlan plan)
    {
        // Vorhandene Aggregate nach Schlüssel indizieren.
        var customers = _snapshot.Customers.ToDictionary(c => c.Id);
        var invoices = _snapshot.Invoices.ToDictionary(i => i.Id);
        // ToDictionary throws on duplicate keys, so the snapshot may hold at most one case per
        // invoice. Later indexer lookups throw KeyNotFoundException if a planned id is not in the
        // snapshot.
        var cases = _snapshot.Cases.ToDictionary(c => c.InvoiceId);

        // Maps the plan's temporary customer key to the generated id so step 3 can resolve it.
        // Keys compare case-sensitively.
        var newCustomerIds = new Dictionary<string, Guid>(StringComparer.Ordinal);
        int newCustomers = 0, updatedCustomers = 0, newInvoices = 0, updatedInvoices = 0, invoicesMarkedPaid = 0;

        // 1) Neue Debitoren anlegen.
        foreach (var nc in plan.NewCustomers)
        {
            var customer = Customer.Create(nc.Name, _source, nc.ExternalCustomerId, nc.Email, _now);
            _unitOfWork.Customers.Add(customer);
            newCustomerIds[nc.Key] = customer.Id;
            Audit(AuditActionType.CustomerCreated, CustomerEntity, customer.Id,
                $"Kunde per Import angelegt ({_sourceName}).");
            newCustomers++;
        }

        // 2) Bestehende Debitoren aktualisieren (Name und fehlende E-Mail).
        foreach (var cu in plan.CustomerUpdates)
        {
            var customer = customers[cu.CustomerId];
            var changed = new List<string>();

            // A null request is skipped, and a change method that returns false adds nothing to
            // the list.
            if (cu.NewName is not null && customer.ChangeName(cu.NewName, _now))
            {
                changed.Add("Name geändert");
            }

            if (cu.EmailToAssign is not null && customer.AssignEmailIfMissing(cu.EmailToAssign, _now))
            {
                changed.Add("E-Mail ergänzt");
            }

            // An update that changed nothing writes no audit entry and is not counted.
            if (changed.Count > 0)
            {
                Audit(AuditActionType.CustomerUpdated, CustomerEntity, customer.Id,
                    $"Kunde per Import aktualisiert ({_sourceName}): {string.Join(", ", changed)}.");
                updatedCustomers++;
            }
        }

        // 3) Neue Rechnungen anlegen + je eine eigene Receivable-Akte.
        foreach (var planned in plan.NewInvoices)
        {
            var item = planned.Item;
            // Uses the existing id when it is set, otherwise the key from step 1. A key not added
            // there throws KeyNotFoundException.
            var customerId = planned.ExistingCustomerId ?? newCustomerIds[planned.NewCustomerKey];
            // Without an original amount, null is passed. Both amounts use the plan's currency.
            var originalMoney = item.OriginalAmount.HasValue ? new Money(item.OriginalAmount.Value, planned.Currency) : null;
            var invoice = Invoice.Create(
                customerId,
                item.InvoiceNumber,
                _source,
                item.ExternalInvoiceId,
                item.InvoiceDate,
                item.DueDate,
                originalMoney,
                new Money(item.OpenAmount, planned.Currency),
                item.SourceStatus,
                _now);

            _unitOfWork.Invoices.Add(invoice);

            var @case = ReceivableCase.Open(invoice.Id, ActorType.System, _now);
            if (invoice.IsPaid)
            {
                // Quelle legt eine nicht offene Rechnung an — Case direkt abschließen.
                @case.CloseAsPaid(invoice, ActorType.System, _now);
            }

            // The case is added after any closing, so a paid invoice's case enters the unit of
            // work already closed.
            _unitOfWork.Receivables.Add(@case);

            Audit(AuditActionType.InvoiceCreated, InvoiceEntity, invoice.Id,
                $"Rechnung {invoice.InvoiceNumber} per Import angelegt ({_sourceName}).");
            newInvoices++;
        }

        // 4) Bestehende Rechnungen aktualisieren.
        foreach (var pu in plan.InvoiceUpdates)
        {
            var invoice = invoices[pu.InvoiceId];
            var @case = cases[invoice.Id];
            var item = pu.Item;
            // Accumulating with |= still runs every change method, even after an earlier one
            // returned true.
            var changed = false;

            if (pu.ApplyInvoiceNumber)
            {
                changed |= invoice.ChangeInvoiceNumber(item.InvoiceNumber, _now);
            }

            changed |= invoice.ChangeDates(item.InvoiceDate, item.DueDate, _now);

            // The original amount is only confirmed while the stored one is derived, so a
            // confirmed value is not overwritten.
            if (item.OriginalAmount.HasValue && invoice.OriginalAmountIsDerived)
            {
                changed |= invoice.ConfirmOriginalAmount(new Money(item.OriginalAmount.Value, pu.Currency), _now);
            }

            if (item.SourceStatus is not null)
            {
                changed |= invoice.ChangeSourceStatus(item.SourceStatus, _now);
            }

            // Runs for every update regardless of the other fields. Its result alone can make the
            // invoice count as changed.
            changed |= invoice.MarkPresentInSource(_now);

            // The open amount changes only for invoices that are neither being marked paid nor
            // already paid, and only when it differs. For example, stored 120.00 and imported
            // 80.00 triggers the change.
            if (!pu.MarkPaid && !invoices[pu.InvoiceId].IsPaid && item.OpenAmount != invoice.OpenAmount.Amount)
            {
                changed |= invoice.ChangeOpenAmount(new Money(item.OpenAmount, pu.Currency), _now);
            }

            var summary = $"Daten laut Import ({_sourceName}) aktualisiert: {string.Join("; ", pu.Changes)}.";

            // A paid mark records the source update on the case even when no field changed.
            if (changed || pu.MarkPaid)
            {
                // Jede eingehende Aussage zu einem Fall wird dokumentiert.
                @case.RecordSourceUpdate(summary, _now);
            }

            // Marking paid takes precedence: such an invoice gets the paid audit and counts in
            // invoicesMarkedPaid, never in updatedInvoices. A case that is already closed is not
            // closed again.
            if (pu.MarkPaid)
            {
                invoice.MarkPaid(_now);
                if (!@case.IsClosed)
                {
                    @case.CloseAsPaid(invoice, ActorType.System, _now);
                }

                Audit(AuditActionType.InvoiceMarkedPaid, InvoiceEntity, invoice.Id,
                    $"Rechnung {invoice.InvoiceNumber} laut Import bezahlt (offener Betrag 0, {_sourceName}).");
                invoicesMarkedPaid++;
            }
            else if (changed)
            {
                Audit(AuditActionType.InvoiceUpdated, InvoiceEntity, invoice.Id, summary);
                updatedInvoices++;
            }
        }

        // 5) Nicht enthaltene Rechnungen NUR kennzeichnen — Status NIE automatisch ändern.
        foreach (var mi in plan.MissingInvoices)
        {
            var invoice = invoices[mi.InvoiceId];
            // Only a newly set mark writes the case note and the audit entry, so repeated runs
            // don't duplicate them. Status and amounts stay unchanged.
            if (invoice.MarkMissingFromSource(_now))
            {
                var summary = $"Im vollständigen OP-Bestand ({_sourceName}) nicht enthalten – bitte prüfen. "
                              + "Kein Zahlungsnachweis; Status unverändert.";
                cases[invoice.Id].RecordMissingFromSourceSnapshot(summary, _now);
                Audit(AuditActionType.InvoiceMissingFromSnapshot, InvoiceEntity, invoice.Id,
                    $"Rechnung {invoice.InvoiceNumber}: {summary}");
            }
        }

        // MissingFromSnapshot counts every planned missing invoice, including ones already marked.
        // With 3 planned and 1 already flagged, it reports 3 while only 2 audit entries are
        // written.
        return plan.Counts with
        {
            NewCustomers = newCustomers,
            UpdatedCustomers = updatedCustomers,
            NewInvoices = newInvoices,
            UpdatedInvoices = updatedInvoices,
            InvoicesMarkedPaid = invoicesMarkedPaid,
            MissingFromSnapshot = plan.MissingInvoices.Count
        };
    }

    private void Audit(AuditActionType action, string entityType, Guid entityId, string summary)
    {
        // Entries are added to the unit of work with the system actor and the run timestamp;
        // nothing is saved here.
        _unitOfWork.AuditLog.Add(AuditEntry.Create(action, entityType, entityId.ToString(), summary, ActorType.System, _now));
    }
}

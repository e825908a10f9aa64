/*
 * Reads open receivables from a CSV file and turns each data row into either a source item or a
 * row error. ReadAsync loads the file bytes through CsvFileContent and decodes them with the
 * profile encoding. CsvParser then splits the text using the profile delimiter, and CsvTable names
 * the columns from the header row or by position. After the column mapping is checked, each mapped
 * field is resolved to a column index once and passed, together with each row, to a fresh
 * RowReader. File-level problems stop the whole import with ReceivablesSourceException, while a
 * row's field problems are gathered into one SourceRecordError and the next row is read.
 */
using System.Globalization;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Liest offene Posten aus einer CSV-Datei; was aus dem Mapping folgt, übernimmt der gemeinsame Validierer.
/// </summary>
/// <remarks>
/// <para>
/// Die Datei wird als Ganzes gelesen und in der gewählten Kodierung dekodiert.
/// </para>
/// <para>
/// Strukturfehler der Datei (kaputte Anführungszeichen, unterschiedliche Spaltenzahlen) werden als
/// <see cref="ReceivablesSourceException" /> gemeldet.
/// </para>
/// </remarks>
internal sealed class CsvReceivablesSource : IReceivablesSource
{
    private readonly string _filePath;

    private readonly CsvImportSettings _settings;

    public CsvReceivablesSource(string filePath, CsvImportSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(settings);
        _filePath = filePath;
        _settings = settings;
        // Only the file name without its directory is kept; it appears in user-facing error
        // messages.
        SourceName = Path.GetFileName(filePath);
    }

    public ReceivablesSourceType SourceType => ReceivablesSourceType.Csv;

    public string SourceName { get; }

    public async Task<ReceivablesReadResult> ReadAsync(CancellationToken cancellationToken)
    {
        // Text and fingerprint come from the same read, so the fingerprint in the result describes
        // exactly the content that was parsed.
        var content = await CsvFileContent.ReadAsync(_filePath, cancellationToken).ConfigureAwait(false);
        var text = content.Decode(_settings.Encoding);
        IReadOnlyList<CsvRecord> records;
        try
        {
            records = CsvParser.Parse(text, CsvParser.ToChar(_settings.Delimiter), cancellationToken);
        }
        catch (CsvFormatException exception)
        {
            // The parser exception is wrapped, so callers catch a single exception type; the
            // original stays attached as inner exception.
            throw new ReceivablesSourceException(
                $"Die Datei „{SourceName}“ ist kein gültiges CSV ({exception.Message}).",
                exception);
        }

        // CsvTable.Create throws ReceivablesSourceException itself on a file without data or with
        // differing column counts; it sits outside the try, so that message passes through
        // unchanged.
        var table = CsvTable.Create(records, _settings.HasHeaderRow);
        var mappingProblems = ImportMappingValidator.Validate(_settings, table.Columns);
        if (mappingProblems.Count > 0)
        {
            // All mapping problems are reported together, one per line, and no row is read when
            // any exist.
            throw new ReceivablesSourceException(string.Join(Environment.NewLine, mappingProblems));
        }

        // Spaltenindex je Feld; nicht gefundene Spalten ergeben -1.
        var columns = _settings.ColumnMappings.ToDictionary(m => m.Field, m => IndexOf(table.Columns, m.ColumnName));

        var items = new List<SourceOpenItem>();
        var errors = new List<SourceRecordError>();
        foreach (var record in table.Rows)
        {
            // Cancellation is checked on every row here, in addition to the parser's check every 1
            // 000 records.
            cancellationToken.ThrowIfCancellationRequested();
            var reader = new RowReader(record, columns, _settings);
            if (reader.TryRead(out var item, out var error))
            {
                items.Add(item);
            }
            else
            {
                errors.Add(error);
            }
        }

        // The first count covers all data rows, so it equals the number of items plus the number
        // of errors.
        return new ReceivablesReadResult(table.Rows.Count, items, errors) { SourceFingerprint = content.Fingerprint };
    }

    /// <summary>
    /// Fingerabdruck des aktuellen Dateiinhalts; <see langword="null"/>, wenn die Datei nicht gelesen werden kann.
    /// </summary>
    public async Task<string> GetCurrentFingerprintAsync(CancellationToken cancellationToken)
    {
        // A ReceivablesSourceException while reading yields null instead; any other exception,
        // including cancellation, propagates.
        try
        {
            return (await CsvFileContent.ReadAsync(_filePath, cancellationToken).ConfigureAwait(false)).Fingerprint;
        }
        catch (ReceivablesSourceException)
        {
            return null;
        }
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so a mapping to "betrag" does not find a column
    /// named "Betrag" and yields -1.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (var index = 0; index < columns.Count; index++)
        {
            if (string.Equals(columns[index], name, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Wandelt einen Datensatz in einen Quellposten; die Werte sind bereits von Leerzeichen befreit.</summary>
    private sealed class RowReader
    {
        private readonly CsvRecord _record;

        private readonly IReadOnlyDictionary<ImportField, int> _columns;

        private readonly CsvImportSettings _settings;

        /// <summary>
        /// Collects (field, problem) pairs for this one row; a new RowReader is created per row, so
        /// the list starts empty.
        /// </summary>
        private readonly List<(ImportField Field, string Problem)> _errors = [];

        public RowReader(
            CsvRecord record,
            IReadOnlyDictionary<ImportField, int> columns,
            CsvImportSettings settings
        )
        {
            _record = record;
            _columns = columns;
            _settings = settings;
        }

        private string Reference => "Zeile " + _record.LineNumber.ToString(CultureInfo.InvariantCulture);

        public bool TryRead(out SourceOpenItem item, out SourceRecordError error)
        {
            item = null;
            error = null;

            // Gelesen wird nicht per &&-Verkettung, die beim ersten Fehlbefund aussteigt: jede Spalte wird wirklich
            // gelesen.
            var customerName = Required(ImportField.CustomerName);
            // Each helper records its failure in _errors and returns null instead of throwing, so
            // all fields of the row are checked.
            var invoiceNumber = Required(ImportField.InvoiceNumber);
            var dueDate = RequiredDate(ImportField.DueDate);
            var openAmount = RequiredAmount(ImportField.OpenAmount);
            var invoiceDate = OptionalDate(ImportField.InvoiceDate);
            var originalAmount = OptionalAmount(ImportField.OriginalAmount);
            var currency = Optional(ImportField.Currency);
            var currencyIsProfileDefault = false;
            // The profile default applies only when the currency column is unmapped or the cell is
            // empty; the flag tells later steps that the value did not come from the file.
            if (currency is null && _settings.DefaultCurrency is { } defaultCurrency)
            {
                currency = defaultCurrency;
                currencyIsProfileDefault = true;
            }

            if (_errors.Count > 0)
            {
                // A single problem keeps the field's display name as a separate value; several are
                // merged with no field, as "Name: problem" parts joined by "; ".
                error =
                    _errors.Count == 1
                        ? CreateError(
                            ImportFieldInfo.DisplayName(_errors[0].Field),
                            _errors[0].Problem
                        )
                        : CreateError(
                            null,
                            string.Join(
                                "; ",
                                _errors.Select(e =>
                                    ImportFieldInfo.DisplayName(e.Field) + ": " + e.Problem
                                )
                            )
                        );
                return false;
            }

            // Reaching this point means _errors is empty, so every required value was present and
            // parsed, which is why the non-null assertions hold.
            item = new SourceOpenItem
            {
                SourceRecordReference = Reference,
                SourceLineNumber = _record.LineNumber,
                ExternalCustomerId = Optional(ImportField.ExternalCustomerId),
                CustomerName = customerName!,
                CustomerEmail = Optional(ImportField.CustomerEmail),
                ExternalInvoiceId = Optional(ImportField.ExternalInvoiceId),
                InvoiceNumber = invoiceNumber!,
                InvoiceDate = invoiceDate,
                DueDate = dueDate!.Value,
                OriginalAmount = originalAmount,
                OpenAmount = openAmount!.Value,
                Currency = currency,
                CurrencyIsProfileDefault = currencyIsProfileDefault,
                SourceStatus = Optional(ImportField.SourceStatus),
            };
            return true;
        }

        private SourceRecordError CreateError(string field, string message)
        {
            // The identifying values are read again as optional raw text, so an error can still
            // name the invoice and customer when other fields failed.
            return new SourceRecordError(Reference, field, message)
            {
                SourceLineNumber = _record.LineNumber,
                RawExternalInvoiceId = Optional(ImportField.ExternalInvoiceId),
                RawInvoiceNumber = Optional(ImportField.InvoiceNumber),
                RawCustomerName = Optional(ImportField.CustomerName),
            };
        }

        private string Optional(ImportField field)
        {
            // A field absent from the dictionary and a mapped column not found (-1) both read as
            // null, just like an empty cell.
            if (!_columns.TryGetValue(field, out var columnIndex) || columnIndex < 0)
            {
                return null;
            }

            var value = CsvTable.Cell(_record, columnIndex);
            // Cell trims the value and returns empty for rows that are too short, so a
            // whitespace-only or missing cell counts as absent.
            return value.Length == 0 ? null : value;
        }

        private string Required(ImportField field)
        {
            var value = Optional(field);
            if (value is null)
            {
                // Only an absent value is reported here; a present but malformed value gets its
                // own message from the parse step.
                _errors.Add((field, "Pflichtwert fehlt."));
            }

            return value;
        }

        private DateOnly? RequiredDate(ImportField field)
        {
            var value = Required(field);
            // A missing required date gives only "Pflichtwert fehlt." and is not also reported as
            // an invalid date.
            return value is null ? null : ParseDate(field, value);
        }

        private DateOnly? OptionalDate(ImportField field)
        {
            var value = Optional(field);
            return value is null ? null : ParseDate(field, value);
        }

        private DateOnly? ParseDate(ImportField field, string value)
        {
            // Accepts dd.MM.yyyy, d.M.yyyy or yyyy-MM-dd with a year from 1900 to 2199; anything
            // else becomes a row error.
            if (CsvValueParser.TryParseDate(value, out var date))
            {
                return date;
            }

            _errors.Add((
                field,
                $"„{Shorten(value)}“ ist kein gültiges Datum (erwartet TT.MM.JJJJ oder JJJJ-MM-TT)."
            ));
            return null;
        }

        private decimal? RequiredAmount(ImportField field)
        {
            var value = Required(field);
            return value is null ? null : ParseAmount(field, value);
        }

        private decimal? OptionalAmount(ImportField field)
        {
            var value = Optional(field);
            return value is null ? null : ParseAmount(field, value);
        }

        private decimal? ParseAmount(ImportField field, string value)
        {
            // The expected format comes from the profile, so "1.234,56" passes in German format
            // but fails in invariant format.
            if (CsvValueParser.TryParseAmount(value, _settings.NumberFormat, out var amount))
            {
                return amount;
            }

            _errors.Add((
                field,
                $"„{Shorten(value)}“ ist kein gültiger Betrag im Zahlenformat des Profils ({CsvValueParser.Describe(_settings.NumberFormat)})."
            ));
            return null;
        }

        private static string Shorten(string value)
        {
            // Values up to 40 characters stay unchanged; a 50-character value keeps its first 39
            // characters plus "…", 40 characters in total.
            return value.Length <= 40 ? value : value[..39] + "…";
        }
    }
}

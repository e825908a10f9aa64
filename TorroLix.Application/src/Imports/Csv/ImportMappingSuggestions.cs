/*
 * Suggests import fields for CSV headers by normalizing each header and looking it up in a fixed
 * table of German and English header terms. Suggest walks the columns in the order given, keeps
 * only the first column that hits each field, and returns those matches. Columns with no match are
 * left out, so the result can be shorter than the input or empty.
 */
using System.Linq;

namespace TorroLix.Application.Imports.Csv;

/// <summary>
/// Schlägt Spaltenzuordnungen aus bekannten Kopfbegriffen vor – DATEV- und gängige
/// ERP-Bezeichnungen (Kundennummer, Beleg-ID, Fälligkeit, Rechnungsbetrag, offener
/// Betrag, Rechnungsnummer). Nur ein Vorschlag: der Benutzer bestätigt oder ändert
/// ihn vor dem Import, und die Domäne kennt Anbietersyntax nicht.
/// </summary>
public static class ImportMappingSuggestions
{
    /// <summary>Normalisierte Kopfbegriffe → Zielfeld.</summary>
    private static readonly Dictionary<string, ImportField> KnownHeaders =
        new(StringComparer.Ordinal)
        {
            ["kundennummer"] = ImportField.ExternalCustomerId,
            ["kundennr"] = ImportField.ExternalCustomerId,
            ["debitorennummer"] = ImportField.ExternalCustomerId,
            ["debitor"] = ImportField.ExternalCustomerId,
            ["kontonummer"] = ImportField.ExternalCustomerId,
            ["customerid"] = ImportField.ExternalCustomerId,
            ["externalcustomerid"] = ImportField.ExternalCustomerId,

            ["kunde"] = ImportField.CustomerName,
            ["kundenname"] = ImportField.CustomerName,
            ["name"] = ImportField.CustomerName,
            ["firma"] = ImportField.CustomerName,
            ["customer"] = ImportField.CustomerName,
            ["customername"] = ImportField.CustomerName,

            ["email"] = ImportField.CustomerEmail,
            ["emailadresse"] = ImportField.CustomerEmail,
            ["customeremail"] = ImportField.CustomerEmail,

            ["belegid"] = ImportField.ExternalInvoiceId,
            ["opid"] = ImportField.ExternalInvoiceId,
            ["postenid"] = ImportField.ExternalInvoiceId,
            ["externalinvoiceid"] = ImportField.ExternalInvoiceId,

            ["rechnungsnummer"] = ImportField.InvoiceNumber,
            ["rechnungsnr"] = ImportField.InvoiceNumber,
            ["renr"] = ImportField.InvoiceNumber,
            ["belegnummer"] = ImportField.InvoiceNumber,
            ["belegnr"] = ImportField.InvoiceNumber,
            ["invoicenumber"] = ImportField.InvoiceNumber,

            ["rechnungsdatum"] = ImportField.InvoiceDate,
            ["belegdatum"] = ImportField.InvoiceDate,
            ["invoicedate"] = ImportField.InvoiceDate,

            ["faelligkeit"] = ImportField.DueDate,
            ["faelligam"] = ImportField.DueDate,
            ["faelligkeitsdatum"] = ImportField.DueDate,
            ["duedate"] = ImportField.DueDate,

            ["rechnungsbetrag"] = ImportField.OriginalAmount,
            ["bruttobetrag"] = ImportField.OriginalAmount,
            ["ursprungsbetrag"] = ImportField.OriginalAmount,
            ["originalamount"] = ImportField.OriginalAmount,

            ["offenerbetrag"] = ImportField.OpenAmount,
            ["offen"] = ImportField.OpenAmount,
            ["restbetrag"] = ImportField.OpenAmount,
            ["saldo"] = ImportField.OpenAmount,
            ["openamount"] = ImportField.OpenAmount,

            ["waehrung"] = ImportField.Currency,
            ["currency"] = ImportField.Currency,

            ["status"] = ImportField.SourceStatus,
            ["sourcestatus"] = ImportField.SourceStatus
        };

    /// <summary>
    /// Example: headers "Kunden-Nr.", "Kundennummer" and "Betrag" give one mapping. "Kunden-Nr."
    /// normalizes to "kundennr" and maps to ExternalCustomerId. "Kundennummer" hits the same field
    /// and is dropped. "betrag" is not in the table, so that column is also dropped.
    /// </summary>
    public static IReadOnlyList<CsvColumnMapping> Suggest(IEnumerable<string> columnNames)
    {
        ArgumentNullException.ThrowIfNull(columnNames);

        var suggestions = new List<CsvColumnMapping>();
        foreach (var column in columnNames)
        {
            // First match wins: a later column for an already suggested field is dropped without
            // any report, so the list never holds two entries for one field.
            if (KnownHeaders.TryGetValue(Normalize(column), out var field)
                && suggestions.All(m => m.Field != field))
            {
                // Keeps the original, unnormalized column name so the mapping names the header
                // exactly as it appears in the file.
                suggestions.Add(new CsvColumnMapping(column, field));
            }
        }
        return suggestions;
    }

    /// <summary>
    /// Kleinschreiben, Trennzeichen und Sonderzeichen entfernen, Umlaute
    /// ausschreiben – "Kunden-Nr." und "kundennr" treffen denselben Eintrag.
    /// </summary>
    private static string Normalize(string header)
    {
        // Umlauts are expanded after lowercasing, so "Ä" also becomes "ae". Without this step the
        // ASCII filter below would drop the letter, turning "Fälligkeit" into "flligkeit", which
        // misses the table entry "faelligkeit".
        var lower = header.Trim().ToLowerInvariant()
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal)
            .Replace("ß", "ss", StringComparison.Ordinal);
        // Keeps only ASCII letters and digits, which removes spaces, hyphens, dots and
        // underscores. For example, "Offener Betrag" becomes "offenerbetrag" and "Due_Date"
        // becomes "duedate". Any non-ASCII letter left after the umlaut step is dropped as well.
        return new string(lower.Where(char.IsAsciiLetterOrDigit).ToArray());
    }
}

/*
 * Defines the fixed set of import fields: a required subset of four, the full list of eleven in
 * mapping order, and the German label shown for each. IsRequired tests membership in the required
 * list. DisplayName maps every listed field to its label and falls back to the enum member's own
 * name for any value the switch does not name, so it never throws.
 */
namespace TorroLix.Application.Imports;

/// <summary>
/// Pflicht und Anzeige der Importfelder.
/// </summary>
public static class ImportFieldInfo
{
    /// <summary>
    /// Die Pflichtfelder der Zuordnung.
    /// </summary>
    public static IReadOnlyList<ImportField> Required { get; } =
    [
        ImportField.CustomerName,
        ImportField.InvoiceNumber,
        ImportField.DueDate,
        ImportField.OpenAmount,
    ];

    /// <summary>Alle Felder in der Reihenfolge der Zuordnung.</summary>
    public static IReadOnlyList<ImportField> All { get; } =
    [
        ImportField.ExternalCustomerId,
        ImportField.CustomerName,
        ImportField.CustomerEmail,
        ImportField.ExternalInvoiceId,
        ImportField.InvoiceNumber,
        ImportField.InvoiceDate,
        ImportField.DueDate,
        ImportField.OriginalAmount,
        ImportField.OpenAmount,
        ImportField.Currency,
        ImportField.SourceStatus,
    ];

    /// <summary>
    /// Linear search over the four required fields; for example DueDate gives true, while
    /// CustomerEmail and Currency give false.
    /// </summary>
    public static bool IsRequired(ImportField field) => Required.Contains(field);

    /// <summary>Anzeigename laut Oberfläche.</summary>
    public static string DisplayName(ImportField field) => field switch
    {
        ImportField.ExternalCustomerId => "Externe Kunden-ID",
        ImportField.CustomerName => "Kundenname",
        ImportField.CustomerEmail => "E-Mail",
        ImportField.ExternalInvoiceId => "Externe Rechnungs-ID",
        ImportField.InvoiceNumber => "Rechnungsnummer",
        ImportField.InvoiceDate => "Rechnungsdatum",
        ImportField.DueDate => "Fälligkeit",
        ImportField.OriginalAmount => "Ursprungsbetrag",
        ImportField.OpenAmount => "Offener Betrag",
        ImportField.Currency => "Währung",
        ImportField.SourceStatus => "Status (Quelle)",
        _ => field.ToString(),
    };
}

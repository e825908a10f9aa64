using System.Text.Json.Serialization;

namespace TorroLix.Application.Imports.Csv;

/// <summary>
/// Gespeicherte Einstellungen für CSV-Importe: wie eine Datei gelesen wird
/// und welche Spalte welches Feld bedeutet.
/// </summary>
public sealed record CsvImportSettings
{
    /// <summary>Aktuelle Version dieser Einstellungen.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Versionsnummer der Einstellungen, für spätere Erweiterungen.</summary>
    [JsonRequired] public int Version { get; init; } = CurrentVersion;

    /// <summary>Zeichenkodierung der Datei.</summary>
    [JsonRequired] public CsvTextEncoding Encoding { get; init; } = CsvTextEncoding.Utf8;

    /// <summary>Trennzeichen zwischen den Spalten.</summary>
    [JsonRequired] public CsvDelimiter Delimiter { get; init; } = CsvDelimiter.Semicolon;

    /// <summary>Ob die erste Zeile eine Kopfzeile ist.</summary>
    [JsonRequired] public bool HasHeaderRow { get; init; } = true;

    /// <summary>Zahlenformat der Beträge.</summary>
    [JsonRequired] public CsvNumberFormat NumberFormat { get; init; } = CsvNumberFormat.German;

    /// <summary>Währung für Beträge, die selbst keine Währung mitbringen.</summary>
    [JsonRequired] public string? DefaultCurrency { get; init; }

    /// <summary>Zuordnung der Dateispalten zu den Feldern.</summary>
    [JsonRequired] public IReadOnlyList<CsvColumnMapping> ColumnMappings { get; init; } = Array.Empty<CsvColumnMapping>();

    /// <summary>Die reinen Format-Einstellungen.</summary>
    public CsvFormatOptions GetFormat() => new(Encoding, Delimiter, HasHeaderRow);

    /// <summary>
    /// Ob diese Einstellungen dieselben Werte haben wie die andere gespeicherte Form.
    /// </summary>
    /// <remarks>
    /// Die Reihenfolge der Spaltenzuordnungen spielt keine Rolle; die Währung
    /// wird ohne Beachtung der Groß- und Kleinschreibung verglichen.
    /// </remarks>
    public bool IsEquivalentTo(CsvImportSettings? other)
    {
        // Each mapping becomes one sorted "field number=column" string, so the order in the list
        // does not matter. A null list counts as empty, and duplicate mappings still count as
        // separate entries.
        IEnumerable<string> Mappings(CsvImportSettings settings) => (settings.ColumnMappings ?? [])
            .Select(m => $"{(int)m.Field}={m.ColumnName}")
            .Order(StringComparer.Ordinal);

        // Nothing counts as equivalent to null, not even default settings.
        if (other is null)
        {
            return false;
        }

        // The currency is compared ignoring case, so "eur" and "EUR" count as the same. Two null
        // currencies are equal, but null and a set currency are not.
        return Version == other.Version
               && Encoding == other.Encoding
               && Delimiter == other.Delimiter
               && HasHeaderRow == other.HasHeaderRow
               && NumberFormat == other.NumberFormat
               && string.Equals(DefaultCurrency, other.DefaultCurrency, StringComparison.OrdinalIgnoreCase)
               && Mappings(this).SequenceEqual(Mappings(other), StringComparer.Ordinal);
    }

    /// <summary>Die Spalte, die einem Feld zugeordnet ist.</summary>
    public string? ColumnFor(ImportField field) =>
        ColumnMappings.FirstOrDefault(m => m.Field == field)?.ColumnName;
}

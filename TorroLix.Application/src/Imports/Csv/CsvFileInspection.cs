namespace TorroLix.Application.Imports.Csv;

/// <summary>Eine im Probestück erkannte Spalte mit Beispielwerten.</summary>
/// <param name="Index">Position der Spalte, am Null beginnend.</param>
/// <param name="Name">Name aus der Kopfzeile, ersatzweise „Spalte n".</param>
/// <param name="SampleValues">Beispielwerte aus den ersten Zeilen.</param>
public sealed record CsvColumnInfo(int Index, string Name, IReadOnlyList<string> SampleValues);

/// <summary>Ergebnis der Formaterkennung für eine CSV-Datei.</summary>
public sealed record CsvFileInspection
{
    /// <summary>Dateiname, wie der Anwender ihn kennt.</summary>
    public required string FileName { get; init; }

    /// <summary>Größe der Datei in Bytes.</summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>Erkannte Zeichenkodierung.</summary>
    public required CsvTextEncoding Encoding { get; init; }

    /// <summary>Ob die Kodierung sicher erkannt wurde.</summary>
    public required bool EncodingIsCertain { get; init; }

    /// <summary>Erkanntes Trennzeichen.</summary>
    public required CsvDelimiter Delimiter { get; init; }

    /// <summary>Ob das Trennzeichen sicher erkannt wurde.</summary>
    public required bool DelimiterIsCertain { get; init; }

    /// <summary>Ob die erste Zeile eine Kopfzeile ist.</summary>
    public required bool HasHeaderRow { get; init; }

    /// <summary>Die erkannten Spalten.</summary>
    public required IReadOnlyList<CsvColumnInfo> Columns { get; init; }

    /// <summary>Anzahl der Datenzeilen, die beim Lesen angetroffen wurden.</summary>
    public required int DataRowCount { get; init; }
}

/// <summary>Zuordnung einer Datei-Spalte zu einem Feld.</summary>
public sealed record CsvColumnMapping(string ColumnName, ImportField Field);

/// <summary>Format-Einstellungen einer Datei, wie sie der Anwender bestätigt hat.</summary>
public sealed record CsvFormatOptions(CsvTextEncoding Encoding, CsvDelimiter Delimiter, bool HasHeaderRow);

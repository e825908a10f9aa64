namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>Ein Datensatz der Datei mit der Zeilennummer, in der er beginnt.</summary>
internal sealed record CsvRecord(int LineNumber, IReadOnlyList<string> Fields);

/// <summary>Die Datei ist strukturell kein gültiges CSV.</summary>
internal sealed class CsvFormatException : Exception
{
    public CsvFormatException(int lineNumber, string message)
        : base($"Zeile {lineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {message}")
    {
        LineNumber = lineNumber;
    }

    public int LineNumber { get; }
}

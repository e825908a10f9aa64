/*
 * Inspects a CSV file before import. It reads the file once, takes encoding and delimiter from the
 * confirmed options or detects them, parses the text, and reports the columns with sample values
 * and the number of data rows. Each detected value carries a certainty flag, and values from the
 * options count as certain.
 */
using System.Text;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Liest eine CSV-Datei zur Prüfung vor dem Import: mit den bestätigten Formatoptionen, oder ohne sie
/// mit erkannter Kodierung (BOM, gültiges UTF-8, sonst Windows-1252), erkanntem Trennzeichen (das
/// häufigste in der ersten Zeile) und Kopfzeile; dazu die Spalten mit Beispielwerten.
/// </summary>
internal sealed class CsvFileInspector : ICsvFileInspector
{
    public async Task<CsvFileInspection> InspectAsync(string filePath, CsvFormatOptions? format, CancellationToken cancellationToken)
    {
        var content = await CsvFileContent.ReadAsync(filePath, cancellationToken).ConfigureAwait(false);

        var encodingIsCertain = true;
        // Detection runs only where format is null or gives no value. Decode throws when a given
        // encoding does not fit the bytes.
        var encoding = format?.Encoding ?? DetectEncoding(content, out encodingIsCertain);
        var text = content.Decode(encoding);

        var delimiterIsCertain = true;
        var delimiter = format?.Delimiter ?? DetectDelimiter(text, out delimiterIsCertain);

        IReadOnlyList<CsvRecord> records;
        try
        {
            records = CsvParser.Parse(text, CsvParser.ToChar(delimiter), cancellationToken);
        }
        catch (CsvFormatException exception)
        {
            throw new ReceivablesSourceException($"Die Datei „{content.FileName}“ ist kein gültiges CSV ({exception.Message}).", exception);
        }

        // Without options, the first row is taken as the header.
        var hasHeaderRow = format?.HasHeaderRow ?? true;
        var table = CsvTable.Create(records, hasHeaderRow);
        // Each column's samples are its first non-empty cells, up to the sample limit. A value
        // longer than the maximum keeps max-1 characters plus an ellipsis, so with a maximum of 40
        // a 50-character value shows as 39 characters and "…".
        var columns = table.Columns
            .Select((name, index) => new CsvColumnInfo(index, name, table.Rows
                .Select(row => CsvTable.Cell(row, index))
                .Where(value => value.Length > 0)
                .Take(CsvLimits.SampleValuesPerColumn)
                .Select(value => value.Length > CsvLimits.SampleValueMaxLength ? value[..(CsvLimits.SampleValueMaxLength - 1)] + "…" : value)
                .ToList()))
            .ToList();

        return new CsvFileInspection
        {
            FileName = content.FileName,
            FileSizeBytes = content.Bytes.Count,
            Encoding = encoding,
            EncodingIsCertain = encodingIsCertain,
            Delimiter = delimiter,
            DelimiterIsCertain = delimiterIsCertain,
            HasHeaderRow = hasHeaderRow,
            Columns = columns,
            DataRowCount = table.Rows.Count
        };
    }

    private static CsvTextEncoding DetectEncoding(CsvFileContent content, out bool certain)
    {
        certain = true;
        // BOMs are checked first. A UTF-16 big-endian file has no branch of its own and falls
        // through to UTF-8 validation.
        if (content.StartsWith([0xFF, 0xFE]))
            return CsvTextEncoding.Utf16LittleEndian;
        if (content.StartsWith([0xEF, 0xBB, 0xBF]))
            return CsvTextEncoding.Utf8;

        try
        {
            new UTF8Encoding(false, true).GetString(content.Bytes.ToArray());
            // Reines ASCII passt zu jeder Kodierung; erst Umlaute in UTF-8 machen die Erkennung sicher.
            certain = content.Bytes.Any(b => b >= 0x80);
            return CsvTextEncoding.Utf8;
        }
        catch (DecoderFallbackException)
        {
            // Any invalid UTF-8 sequence falls back to Windows-1252, which is marked uncertain.
            certain = false;
            return CsvTextEncoding.Windows1252;
        }
    }

    private static CsvDelimiter DetectDelimiter(string text, out bool certain)
    {
        // Only the first non-blank line counts, split on \n alone; delimiters inside quoted fields
        // are counted too.
        var firstLine = text.Split('\n').FirstOrDefault(line => line.Trim().Length > 0) ?? string.Empty;
        var counts = new[] { CsvDelimiter.Semicolon, CsvDelimiter.Comma, CsvDelimiter.Tab }
            .Select(d => (Delimiter: d, Count: firstLine.Count(c => c == CsvParser.ToChar(d))))
            .OrderByDescending(x => x.Count)
            .ToList();
        // The descending sort is stable, so ties keep the order semicolon, comma, tab. "a;b,c"
        // gives semicolon, uncertain; a line with no candidate also gives semicolon, uncertain;
        // "Nr;Betrag;Datum" gives semicolon, certain.
        certain = counts[0].Count > 0 && counts[1].Count == 0;
        return counts[0].Count > 0 ? counts[0].Delimiter : CsvDelimiter.Semicolon;
    }
}

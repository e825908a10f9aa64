using System.Text;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Zerlegt CSV-Text nach RFC 4180 mit prüfbarem Anführungszeichen-Umgang.
/// </summary>
/// <remarks>
/// <para>
/// RFC 4180 schreibt keinen Backslash-Escape vor – er gehört daher nicht zur Standardlesart. Anführungszeichen
/// kommen in drei Stellungen vor: umschließend um ein Feld (die Feldgrenze entfernt sie), verdoppelt innerhalb eines
/// umschließenden Feldes (ergibt ein Zeichen) und, falsch, ohne Begrenzung in einem unquoted-Feld. Wird diese
/// Begrenzung nicht unterschieden, klebt Spalteninhalt über die Feldgrenze in die Nachbarspalte und der Import
/// schreibt falsche Daten.
/// </para>
/// <para>
/// Ein Anführungszeichen <i>mitten in einem unquoted-Feld</i> (<c>ab"c</c>) ist mehrdeutig und wird daher abgelehnt.
/// Sind Anführungszeichen als Daten nötig, gehört das Feld komplett umschlossen. Zeilenangaben in Meldungen sind
/// 1-basiert.
/// </para>
/// <para>
/// <b>Speicher- und Gesamtmengenschutz.</b> Feldlänge, Spaltenzahl und Datensatzzahl sind hart begrenzt.
/// </para>
/// </remarks>
internal static class CsvParser
{
    /// <summary>
    /// Zerlegt CSV-Text in Datensätze.
    /// </summary>
    /// <param name="text">Der Text; Zeilenumbrüche dürfen in Feldern mit Anführungszeichen vorkommen.</param>
    /// <param name="delimiter">Feldtrennzeichen.</param>
    /// <param name="cancellationToken">Wird alle 1 000 Datensätze geprüft.</param>
    /// <exception cref="CsvFormatException">Bei strukturell kaputten Eingaben.</exception>
    /// <exception cref="OperationCanceledException">Bei Abbruch.</exception>
    public static IReadOnlyList<CsvRecord> Parse(string text, char delimiter, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);

        var records = new List<CsvRecord>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var line = 1;
        var recordStartLine = 1;
        var inQuotes = false;
        var fieldWasQuoted = false;
        var afterClosingQuote = false;

        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            if (inQuotes)
            {
                if (character == '"')
                {
                    // A doubled quote inside a quoted field yields one literal quote and consumes
                    // both characters; a single quote ends the quoted part.
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        Append('"', field, line);
                        index += 2;
                    }
                    else
                    {
                        inQuotes = false;
                        // From here only a delimiter or line end may follow; any other character
                        // is rejected further down.
                        afterClosingQuote = true;
                        index++;
                    }
                }
                else if (character is '\n' or '\r')
                {
                    // Ein eingebetteter Zeilenumbruch wird als LF in den Feldwert übernommen.
                    Append('\n', field, line);
                    // Line breaks inside quotes still advance the physical line count, so a record
                    // spanning lines keeps recordStartLine at its first line.
                    line++;
                    // CRLF counts as one break: "\r\n" advances by 2, a lone "\r" or "\n" by 1.
                    index += character == '\r' && index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
                }
                else
                {
                    Append(character, field, line);
                    index++;
                }

                continue;
            }

            if (character == delimiter)
            {
                EndField(fields, field, line, ref fieldWasQuoted, ref afterClosingQuote);
                index++;
                continue;
            }

            if (character is '\n' or '\r')
            {
                EndField(fields, field, line, ref fieldWasQuoted, ref afterClosingQuote);
                // The record is closed before the line counter moves, so it keeps its start line.
                EndRecord(records, fields, recordStartLine, line, ref cancellationToken);
                line++;
                index += character == '\r' && index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
                // The next record starts on the line after the break.
                recordStartLine = line;
                continue;
            }

            // Checked only after delimiter and line end, so "\"a\";" and "\"a\"\n" pass while
            // "\"a\"x" fails.
            if (afterClosingQuote)
            {
                throw new CsvFormatException(
                    line,
                    "Nach einem schließenden Anführungszeichen folgt weder Trennzeichen noch Zeilenende.");
            }

            if (character == '"')
            {
                // Ein Anführungszeichen mitten in einem unquoted-Feld ist mehrdeutig und wird abgelehnt, auch wenn
                // es paarweise vorkommt.
                if (field.Length > 0)
                {
                    throw new CsvFormatException(
                        line,
                        "Anführungszeichen mitten in einem Feld ohne Anführungszeichen. Ein solches Feld muss vollständig in Anführungszeichen stehen (\"\" für ein Anführungszeichen).");
                }

                inQuotes = true;
                fieldWasQuoted = true;
                index++;
                continue;
            }

            Append(character, field, line);
            index++;
        }

        if (inQuotes)
        {
            // Reports the line where the record began, which is where the unclosed quote started.
            throw new CsvFormatException(recordStartLine, "Ein Anführungszeichen wird nicht geschlossen.");
        }

        // Writes a final record only if the text does not end with a line break, so a trailing
        // newline adds no empty record; a final "\"\"" still counts because fieldWasQuoted is set.
        if (fields.Count > 0 || field.Length > 0 || fieldWasQuoted)
        {
            EndField(fields, field, line, ref fieldWasQuoted, ref afterClosingQuote);
            EndRecord(records, fields, recordStartLine, line, ref cancellationToken);
        }

        return records;
    }

    public static char ToChar(Application.Imports.Csv.CsvDelimiter delimiter)
    {
        return delimiter switch
        {
            Application.Imports.Csv.CsvDelimiter.Semicolon => ';',
            Application.Imports.Csv.CsvDelimiter.Comma => ',',
            Application.Imports.Csv.CsvDelimiter.Tab => '\t',
            _ => throw new ArgumentOutOfRangeException(nameof(delimiter), delimiter, "Unbekanntes Trennzeichen."),
        };
    }

    private static void Append(char character, StringBuilder field, int line)
    {
        // Die Längengrenze verhindert, dass ein weggelassener Quotierungsabschluss ein einziges Feld über die ganze
        // Datei wachsen lässt.
        if (character == '\0')
        {
            throw new CsvFormatException(
                line,
                "Die Datei enthält Nullzeichen – keine Textdatei in der gewählten Kodierung (z. B. Binärdatei oder UTF-16 ohne Byte-Order-Mark).");
        }

        // The check runs before appending, so a field may hold at most 4,000 characters.
        if (field.Length >= CsvLimits.MaxFieldLength)
        {
            throw new CsvFormatException(
                line,
                $"Ein Feld ist länger als {CsvLimits.MaxFieldLength.ToString(System.Globalization.CultureInfo.InvariantCulture)} Zeichen.");
        }

        _ = field.Append(character);
    }

    private static void EndField(List<string> fields, StringBuilder field, int line, ref bool fieldWasQuoted, ref bool afterClosingQuote)
    {
        fields.Add(field.ToString());
        _ = field.Clear();
        fieldWasQuoted = false;
        afterClosingQuote = false;
        // Checked after adding, so a record may have at most 100 fields; the 101st throws.
        if (fields.Count > CsvLimits.MaxColumns)
        {
            throw new CsvFormatException(
                line,
                $"Mehr als {CsvLimits.MaxColumns.ToString(System.Globalization.CultureInfo.InvariantCulture)} Spalten.");
        }
    }

    /// <summary>Schließt einen Datensatz ab; die Datensatzzahl ist fest begrenzt.</summary>
    private static void EndRecord(List<CsvRecord> records, List<string> fields, int lineNumber, int line, ref CancellationToken cancellationToken)
    {
        // The fields are copied into a new array because the list is cleared and reused for the
        // next record.
        records.Add(new CsvRecord(lineNumber, [.. fields]));
        fields.Clear();
        // At most 100,000 records; the next one throws.
        if (records.Count > CsvLimits.MaxRecords)
        {
            throw new CsvFormatException(
                line,
                $"Mehr als {CsvLimits.MaxRecords.ToString(System.Globalization.CultureInfo.InvariantCulture)} Datensätze.");
        }

        // Cancellation is checked only on every 1,000th record, which keeps the per-record cost
        // low.
        if (records.Count % 1_000 == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}

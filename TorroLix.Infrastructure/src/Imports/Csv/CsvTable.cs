using TorroLix.Application.Imports;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Eine zerlegte CSV-Datei mit Spaltennamen und Datenzeilen.
/// </summary>
internal sealed class CsvTable
{
    private CsvTable(IReadOnlyList<string> columns, IReadOnlyList<CsvRecord> rows)
    {
        Columns = columns;
        Rows = rows;
    }

    public IReadOnlyList<string> Columns { get; }

    public IReadOnlyList<CsvRecord> Rows { get; }

    /// <summary>Verwirft leere Zeilen und bestimmt die Spaltennamen aus der Kopfzeile oder nach Position.</summary>
    /// <exception cref="ReceivablesSourceException">Wenn ein Datensatz von der erwarteten Spaltenzahl abweicht.</exception>
    public static CsvTable Create(IReadOnlyList<CsvRecord> records, bool hasHeaderRow)
    {
        // Rows whose fields are all blank are dropped before the header is taken, so leading blank
        // lines do not become the header.
        var nonEmpty = records
            .Where(r => r.Fields.Any(f => !string.IsNullOrWhiteSpace(f)))
            .ToList();
        if (nonEmpty.Count == 0)
        {
            throw new ReceivablesSourceException("Die Datei enthält keine Daten.");
        }

        if (hasHeaderRow)
        {
            var header = nonEmpty[0].Fields;
            // Leere Spalten nach der letzten benannten Spalte der Kopfzeile zählen nicht mit.
            var width = TrimmedWidth(header);
            var rows = nonEmpty.Skip(1).ToList();
            // Data rows must have at least the header width and no non-blank cells beyond it;
            // trailing blank cells are allowed.
            EnsureColumnCount(rows, width, "Kopfzeile");

            var names = new List<string>();
            for (var index = 0; index < width; index++)
            {
                var name = header[index].Trim();
                // A blank header cell gets its position name, e.g. index 2 becomes "Spalte 3".
                names.Add(name.Length == 0 ? ColumnName(index) : name);
            }

            return new CsvTable(MakeUnique(names), rows);
        }

        // Without a header the widest trimmed row sets the width, so shorter rows fail unless they
        // are padded with delimiters.
        var columnCount = nonEmpty.Max(r => TrimmedWidth(r.Fields));
        EnsureColumnCount(nonEmpty, columnCount, "breitesten Zeile");
        return new CsvTable(Enumerable.Range(0, columnCount).Select(ColumnName).ToList(), nonEmpty);
    }

    private static void EnsureColumnCount(
        IEnumerable<CsvRecord> rows,
        int width,
        string reference
    )
    {
        foreach (var record in rows)
        {
            // Example with width 3: "a;b" fails (2 fields), "a;b;c;" passes (trimmed 3), "a;b;c;d"
            // fails.
            if (record.Fields.Count < width || TrimmedWidth(record.Fields) > width)
            {
                throw new ReceivablesSourceException(
                    $"Zeile {record.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)} hat {TrimmedWidth(record.Fields).ToString(System.Globalization.CultureInfo.InvariantCulture)} statt {width.ToString(System.Globalization.CultureInfo.InvariantCulture)} Spalten wie in der {reference}. Die Datei ist strukturell fehlerhaft "
                        + "(z. B. Trennzeichen oder Zeilenumbruch in einem Feld ohne Anführungszeichen) und wird nicht importiert."
                );
            }
        }
    }

    /// <summary>„Spalte“ plus 1-basierte Folgenummer.</summary>
    public static string ColumnName(int index)
    {
        return "Spalte " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Inhalt der Spalte, leer, wenn die Zeile zu kurz ist, ohne umgebende Leerzeichen.</summary>
    public static string Cell(CsvRecord record, int columnIndex)
    {
        return columnIndex >= record.Fields.Count
            ? string.Empty
            : record.Fields[columnIndex].Trim();
    }

    /// <summary>Effektive Breite einer Zeile oder Kopfzeile, die nach der letzten nicht leeren Spalte endet.</summary>
    public static int TrimmedWidth(IReadOnlyList<string> fields)
    {
        var width = fields.Count;
        // Example: ["a","","  "] has width 1; all blank gives 0.
        while (width > 0 && string.IsNullOrWhiteSpace(fields[width - 1]))
        {
            width--;
        }

        return width;
    }

    /// <summary>
    /// Macht Spaltennamen eindeutig, denn das Mapping ordnet Namen eindeutig zu
    /// (<c>TEXT</c>, <c>TEXT (2)</c>, <c>TEXT (3)</c>).
    /// </summary>
    private static List<string> MakeUnique(List<string> names)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<string>(names.Count);
        foreach (var name in names)
        {
            // Example: A, A, A (2) becomes A, A (2), A (2) (2); the loop skips suffixes that are
            // already taken.
            if (seen.TryGetValue(name, out var count))
            {
                seen[name] = count + 1;
                var candidate = name + " (" + (count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                while (seen.ContainsKey(candidate))
                {
                    count++;
                    candidate = name + " (" + (count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                }

                seen[candidate] = 1;
                result.Add(candidate);
            }
            else
            {
                seen[name] = 1;
                result.Add(name);
            }
        }

        return result;
    }
}

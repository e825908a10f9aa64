using System.Globalization;
using System.Text.RegularExpressions;
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Liest Beträge und Datumswerte aus CSV-Spalten und verwirft sie, wenn sie keine vollständige Übereinstimmung
/// liefern.
/// </summary>
/// <remarks>
/// Beträge sind Geldbeträge, keine binären Gleitkommawerte: das deutsche Format ist Punkt als Tausendergruppierung
/// und Komma als Dezimaltrenner. Eine Eingabe ohne Punktgruppe geht damit im richtigen Format glatt durch. Beträge in
/// einem falschen Format bleiben ein sichtbarer Fehler.
/// <para>
/// Nach dem Vereinheitlichen des Dezimaltrenners muss der ganzzahlige Anteil in 15 Ziffern passen.
/// </para>
/// </remarks>
internal static partial class CsvValueParser
{
    private static readonly string[] DateFormats = ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"];

    public static bool TryParseAmount(string value, CsvNumberFormat format, out decimal amount)
    {
        amount = 0m;
        var trimmed = value.Trim();

        // Die Eingabe muss vollständig dem gewählten Format entsprechen; "1.2.3" oder ein Betrag im jeweils
        // anderen Format wird abgelehnt.
        if (!(format switch
        {
            CsvNumberFormat.German => GermanAmount().IsMatch(trimmed),
            CsvNumberFormat.Invariant => InvariantAmount().IsMatch(trimmed),
            _ => false,
        }))
        {
            return false;
        }

        var normalized =
            format == CsvNumberFormat.German
                ? trimmed.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.')
                : trimmed.Replace(",", string.Empty, StringComparison.Ordinal);
        // Höchstens 15 Vorkommastellen.
        var integerPart = normalized.TrimStart('+', '-').Split('.')[0];
        return
            integerPart.Length <= 15
            && decimal.TryParse(
                normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out amount
            );
    }

    public static bool TryParseDate(string value, out DateOnly date)
    {
        if (
            DateOnly.TryParseExact(
                value.Trim(),
                DateFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date
            )
        )
        {
            var year = date.Year;
            // Dates that match the format but fall outside 1900–2199 are rejected.
            if (year < 1900 || year > 2_199)
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>Kurzbezeichnung des Zahlenformats für Fehlermeldungen.</summary>
    public static string Describe(CsvNumberFormat format)
    {
        return format switch
        {
            CsvNumberFormat.German => "deutsch, z. B. 1.234,56",
            CsvNumberFormat.Invariant => "englisch, z. B. 1,234.56",
            _ => format.ToString(),
        };
    }

    /// <summary>
    /// Either properly grouped thousands or plain digits, with up to two decimals: "1.234,5" and
    /// "1234" pass, "12.34" and "1.2.3" fail.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(?:[0-9]{1,3}(?:\.[0-9]{3})+|[0-9]+)(?:,[0-9]{1,2})?$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex GermanAmount();

    [GeneratedRegex(@"^[+-]?(?:[0-9]{1,3}(?:,[0-9]{3})+|[0-9]+)(?:\.[0-9]{1,2})?$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex InvariantAmount();
}

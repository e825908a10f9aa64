using System.Globalization;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// Deutsche Texte für die Berichte der Import-Bausteine.
/// </summary>
internal static class ImportTexts
{
    /// <summary>Betrag im deutschen Format mit Tausenderpunkt, z. B. „1.234,50 EUR".</summary>
    public static string Amount(decimal amount, string currency) => $"{amount.ToString("N2", German)} {currency}";

    /// <summary>Datum im deutschen Format, z. B. „15.03.2026".</summary>
    public static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Datum oder Platzhalter, wenn es fehlt.</summary>
    public static string Date(DateOnly? date) => date is { } value ? Date(value) : "–";

    /// <summary>Aufzählung von Zeilennummern, z. B. „3, 5, 7".</summary>
    public static string Lines(IEnumerable<int?> lines) =>
        string.Join(", ", lines.Where(l => l is not null).Select(l => l!.Value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Eine Zahl in der ganzen Darstellung.</summary>
    public static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Shared by every call to Amount so that the thousands separator and decimal comma stay German
    /// no matter which culture the server thread runs under.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
}

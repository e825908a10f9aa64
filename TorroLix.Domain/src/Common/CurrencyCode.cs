namespace TorroLix.Domain.Common;

/// <summary>
/// ISO-4217-Kürzel für eine Währung. In diesem System wird in der Praxis nur EUR
/// verwendet, dennoch ist das Format generisch gehalten.
/// </summary>
/// <remarks>
/// Erzeugt wird der Wert nur über <see cref="From(string?)" />; der private Konstruktor
/// verhindert leere oder ungültige Kürzel.
/// </remarks>
public sealed record CurrencyCode
{
    private CurrencyCode(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static CurrencyCode Euro { get; } = new("EUR");
    /// <summary>
    /// Input is trimmed and upper-cased first, so " eur " is accepted and yields the shared Euro
    /// instance.
    /// </summary>
    public static CurrencyCode From(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainRuleViolationException("Die Währung darf nicht leer sein.");

        var normalized = code.Trim().ToUpperInvariant();

        // The letter check runs after upper-casing, so digits or non-ASCII letters such as "EU1"
        // are rejected.
        if (normalized.Length != 3 || !normalized.All(char.IsAsciiLetterUpper))
            throw new DomainRuleViolationException("Die Währung muss ein dreistelliger ISO-4217-Code sein (z. B. EUR).");

        return normalized == Euro.Value ? Euro : new CurrencyCode(normalized);
    }

    public override string ToString() => Value;
}

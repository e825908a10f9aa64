namespace TorroLix.Domain.Common;

/// <summary>
/// Der stabile Schlüssel eines externen Quellsystems — in Kleinbuchstaben.
/// </summary>
/// <remarks>
/// Erlaubt sind Kleinbuchstaben, Ziffern sowie <c>. _ : -</c>; das erste Zeichen ist ein
/// Buchstabe oder eine Ziffer.
/// </remarks>
public sealed record SourceKey
{
    /// <summary>
    /// Die maximale Länge des Schlüssels.
    /// </summary>
    public const int MaxLength = 64;

    private SourceKey(string value) => Value = value;

    public string Value { get; }

    public static SourceKey Create(string value)
    {
        // Lower-casing follows the trim in RequiredText, so "  ERP.Main " becomes "erp.main"
        // before validation.
        var normalized = Guard.RequiredText(value, MaxLength, "Der Schlüssel des Quellsystems").ToLowerInvariant();

        if (!IsValid(normalized))
        {
            throw new DomainRuleViolationException(
                "Der Schlüssel des Quellsystems darf nur Kleinbuchstaben, Ziffern sowie . _ : - enthalten und muss mit einem Buchstaben oder einer Ziffer beginnen.");
        }

        return new SourceKey(normalized);
    }

    public override string ToString() => Value;

    /// <summary>
    /// Erstellt den Wert ohne Prüfung, für bereits geprüfte Werte.
    /// Gültige Werte stellt <see cref="Create(string)"/> sicher.
    /// </summary>
    internal static SourceKey FromTrusted(string value) => new(value);

    /// <summary>
    /// RequiredText ensures a non-empty string, so reading key[0] cannot fail here.
    /// </summary>
    private static bool IsValid(string key)
        => char.IsAsciiLetterOrDigit(key[0])
           && key.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '.' or '_' or ':' or '-');
}

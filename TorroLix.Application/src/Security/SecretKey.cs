namespace TorroLix.Application.Security;

/// <summary>
/// Der Name eines gespeicherten Geheimnisses: Kleinbuchstaben, Ziffern, Punkt und Bindestrich, damit er
/// auch als Dateiname taugt.
/// </summary>
public sealed record SecretKey
{
    public const int MaxLength = 100;

    private SecretKey(string name) => Name = name;

    public string Name { get; }

    public static SecretKey Create(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.Length > MaxLength || !char.IsAsciiLetterLower(name[0])
            || !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '.' or '-'))
        {
            throw new ArgumentException("Der Name des Geheimnisses ist ungültig.", nameof(name));
        }

        return new SecretKey(name);
    }

    public override string ToString() => Name;
}

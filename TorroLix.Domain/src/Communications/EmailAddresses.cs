namespace TorroLix.Domain.Communications;

/// <summary>
/// Prüft und normalisiert E-Mail-Adressen strikt genug für deterministische Zuordnung. Die
/// Normalisierung bringt die gesamte Adresse in Kleinschrift.
/// </summary>
public static class EmailAddresses
{
    public const int MaxLength = 320;

    /// <summary>Normalisiert einen Wert oder liefert <c>null</c>, wenn es keine plausible Adresse ist.</summary>
    public static string? TryNormalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var candidate = value.Trim();
        // Only a bare address wrapped in angle brackets is unwrapped; display-name forms such as a
        // name followed by the address in brackets are rejected further down.
        if (candidate.Length > 2 && candidate[0] == '<' && candidate[^1] == '>')
        {
            candidate = candidate[1..^1].Trim();
        }

        if (candidate.Length > MaxLength || candidate.Length == 0)
        {
            return null;
        }

        var at = candidate.IndexOf('@', StringComparison.Ordinal);
        // Exactly one '@' is required, and it may be neither the first nor the last character.
        if (at <= 0 || at != candidate.LastIndexOf('@') || at == candidate.Length - 1)
        {
            return null;
        }

        if (candidate.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '<' or '>' or '"' or '(' or ')' or ',' or ';' or '[' or ']' or '\\'))
        {
            return null;
        }

        // The domain must pass host-name validation. Afterwards both local part and domain are
        // lowercased, so addresses that differ only in case count as equal.
        return HostNames.IsValid(candidate[(at + 1)..]) ? candidate.ToLowerInvariant() : null;
    }

    /// <summary>Trifft zu, wenn beide Werte zur selben Mailbox gehören.</summary>
    public static bool AreSame(string? first, string? second)
    {
        var left = TryNormalize(first);
        // Two invalid values never count as the same mailbox, even if both are null.
        return left is not null && string.Equals(left, TryNormalize(second), StringComparison.Ordinal);
    }

    public static string DomainOf(string normalizedAddress)
    {
        ArgumentException.ThrowIfNullOrEmpty(normalizedAddress);
        // This does not validate its input; if there is no '@', LastIndexOf returns -1 and the
        // whole string is returned.
        return normalizedAddress[(normalizedAddress.LastIndexOf('@') + 1)..];
    }
}

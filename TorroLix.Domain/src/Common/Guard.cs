namespace TorroLix.Domain.Common;

/// <summary>
/// Prüfmethoden für Pflicht- und Textwerte; Verstöße werfen
/// <see cref="DomainRuleViolationException" />.
/// </summary>
internal static class Guard
{
    /// <summary>
    /// Returns the trimmed value, so stored text never keeps leading or trailing whitespace.
    /// </summary>
    public static string RequiredText(string? value, int maxLength, string fieldDisplayName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new DomainRuleViolationException($"{fieldDisplayName} darf nicht leer sein.");
        }

        // Getrimmt wird vor der Längenprüfung.
        var normalized = value.Trim();

        // Example: maxLength 3 accepts "  abc  " because the length is measured after trimming.
        if (normalized.Length > maxLength)
        {
            throw new DomainRuleViolationException(
                $"{fieldDisplayName} darf höchstens {maxLength} Zeichen lang sein.");
        }

        return normalized;
    }

    /// <summary>
    /// Whitespace-only input counts as absent and yields null instead of an error.
    /// </summary>
    public static string? OptionalText(string? value, int maxLength, string fieldDisplayName)
        => string.IsNullOrWhiteSpace(value) ? null : RequiredText(value, maxLength, fieldDisplayName);

    /// <summary>
    /// Verlangt einen Zeitpunkt in UTC.
    /// </summary>
    /// <exception cref="DomainRuleViolationException">
    /// Wenn der Zeitpunkt einen Versatz zu UTC hat.
    /// </exception>
    public static DateTimeOffset Utc(DateTimeOffset value, string fieldDisplayName = "Der Zeitpunkt")
    {
        // Any nonzero offset is rejected, even when it denotes the same instant, so all stored
        // timestamps share one offset.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new DomainRuleViolationException($"{fieldDisplayName} muss in UTC angegeben werden.");
        }

        return value;
    }

    public static Guid RequiredId(Guid value, string fieldDisplayName)
    {
        if (value == Guid.Empty)
        {
            throw new DomainRuleViolationException($"{fieldDisplayName} fehlt.");
        }

        return value;
    }

    /// <summary>
    /// Version 7 GUIDs embed the timestamp, so ids sort roughly by creation time.
    /// </summary>
    public static Guid NewId(DateTimeOffset nowUtc)
        => Guid.CreateVersion7(nowUtc);

    /// <summary>
    /// Kürzt auf <paramref name="maxLength" /> Zeichen einschließlich „…“.
    /// </summary>
    public static string Truncate(string value, int maxLength)
        => value.Length > maxLength ? string.Concat(value.AsSpan(0, maxLength - 1), "…") : value;
}

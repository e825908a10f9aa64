namespace TorroLix.Domain.Common;

/// <summary>
/// Die Referenz auf einen Beleg im Quellsystem des Mandanten: Schlüssel des
/// Quellsystems und externe ID.
/// </summary>
public sealed record ExternalReference
{
    /// <summary>
    /// Die maximale Länge des Schlüssels des Quellsystems.
    /// </summary>
    public const int SourceKeyMaxLength = 64;

    /// <summary>
    /// Die maximale Länge der externen ID.
    /// </summary>
    public const int ExternalIdMaxLength = 500;

    private ExternalReference(string sourceKey, string externalId)
    {
        SourceKey = sourceKey;
        ExternalId = externalId;
    }

    public string SourceKey { get; }
    public string ExternalId { get; }

    /// <summary>
    /// Prüft den Schlüssel des Quellsystems und die externe ID und erzeugt die Referenz.
    /// </summary>
    public static ExternalReference Create(string sourceKey, string externalId)
        => Create(Common.SourceKey.Create(sourceKey), externalId);

    /// <summary>
    /// The source key comes already validated and lower-cased, so only the external id is checked
    /// here.
    /// </summary>
    public static ExternalReference Create(SourceKey sourceKey, string externalId)
    {
        ArgumentNullException.ThrowIfNull(sourceKey);

        var normalizedSourceKey = sourceKey.Value;
        var normalizedExternalId = Guard.RequiredText(externalId, ExternalIdMaxLength, "Die externe ID");

        // Steuerzeichen wie Zeilenumbrüche würden einzeilige Anzeigen und Exportdateien brechen.
        if (normalizedExternalId.Any(char.IsControl))
        {
            throw new DomainRuleViolationException("Die externe ID darf keine Steuerzeichen enthalten.");
        }

        return new ExternalReference(normalizedSourceKey, normalizedExternalId);
    }

    public override string ToString() => $"{SourceKey}:{ExternalId}";

    /// <summary>
    /// Stellt eine gespeicherte Referenz ohne erneute Prüfung wieder her; <c>null</c>,
    /// wenn einer der beiden Teile fehlt.
    /// </summary>
    internal static ExternalReference? FromStored(string? sourceKey, string? externalId)
    {
        // Either part null means no reference at all; a half-stored reference is never built.
        if (sourceKey is null || externalId is null)
        {
            return null;
        }

        return new ExternalReference(sourceKey, externalId);
    }

    /// <summary>
    /// Prüft die externe ID gegen eine feldspezifische Obergrenze.
    /// </summary>
    internal ExternalReference EnsureIdMaxLength(int maxLength, string fieldDisplayName)
    {
        // Narrows the general 500-character limit for fields that store a shorter id.
        if (ExternalId.Length > maxLength)
        {
            throw new DomainRuleViolationException(
                $"{fieldDisplayName} darf höchstens {maxLength} Zeichen lang sein.");
        }

        return this;
    }
}

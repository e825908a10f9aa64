using TorroLix.Domain.Common;

namespace TorroLix.Domain.Audit;

/// <summary>
/// Ein Eintrag in das unveränderliche Audit-Protokoll.
/// </summary>
public sealed class AuditEntry
{
    /// <summary>
    /// Die maximale Länge des Entitätstyps.
    /// </summary>
    public const int EntityTypeMaxLength = 100;

    /// <summary>
    /// Die maximale Länge der Entitäts-ID.
    /// </summary>
    public const int EntityIdMaxLength = 100;

    /// <summary>
    /// Die maximale Länge der Zusammenfassung; längere Texte werden gekürzt.
    /// </summary>
    public const int SummaryMaxLength = 500;

    public Guid Id { get; private set; }
    public DateTimeOffset TimestampUtc { get; private set; }

    public AuditActionType ActionType { get; private set; }

    /// <summary>
    /// Der Entitätstyp, z. B. "ReceivableCase".
    /// </summary>
    public string EntityType { get; private set; } = String.Empty;

    /// <summary>
    /// Die ID der betroffenen Entität, falls vorhanden.
    /// </summary>
    public string? EntityId { get; private set; }

    /// <summary>
    /// Die Zusammenfassung des Vorgangs.
    /// </summary>
    public string Summary { get; private set; } = String.Empty;

    public ActorType ActorType { get; private set; }

    private AuditEntry()
    {
    }

    public static AuditEntry Create(
        AuditActionType actionType,
        string entityType,
        string? entityId,
        string summary,
        ActorType actor,
        DateTimeOffset nowUtc)
    {
        // The same UTC instant feeds both the id and the timestamp, so they stay consistent.
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        // Enum.IsDefined rejects integer values cast to the enum types that have no named member.
        if (!Enum.IsDefined(actionType) || !Enum.IsDefined(actor))
        {
            throw new DomainRuleViolationException("Aktion oder Auslöser des Audit-Eintrags ist unbekannt.");
        }

        return new AuditEntry
        {
            Id = Guard.NewId(nowUtc),
            TimestampUtc = nowUtc,
            ActionType = actionType,
            EntityType = Guard.RequiredText(entityType, EntityTypeMaxLength, "Der Entitätstyp"),
            EntityId = Guard.OptionalText(entityId, EntityIdMaxLength, "Die Entitäts-ID"),
            Summary = Guard.Truncate(Guard.RequiredText(summary, Int32.MaxValue, "Die Zusammenfassung"), SummaryMaxLength),
            ActorType = actor
        };
    }
}

/*
 * Creates immutable history entries of a receivable case. Create is internal, so only code in this
 * assembly adds them, and no member changes an entry afterwards.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Receivables;

/// <summary>Ein Eintrag der Vorgangshistorie; unveränderlich.</summary>
public sealed class CaseEvent
{
    public const int SummaryMaxLength = 500;

    private CaseEvent() { }

    public Guid Id { get; private set; }

    public Guid ReceivableCaseId { get; private set; }

    public CaseEventType Type { get; private set; }

    public string Summary { get; private set; } = string.Empty;

    public ActorType ActorType { get; private set; }

    public DateTimeOffset OccurredAtUtc { get; private set; }

    internal static CaseEvent Create(Guid receivableCaseId, CaseEventType type, string summary, ActorType actor, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Only the actor is checked against its enum; the event type is stored as given.
        if (!Enum.IsDefined(actor))
            throw new DomainRuleViolationException("Unbekannter Auslöser des Ereignisses.");

        // The summary must be non-empty. Input length is unlimited (int.MaxValue) and is then cut
        // to SummaryMaxLength, so long text is shortened instead of rejected.
        return new CaseEvent
        {
            Id = Guard.NewId(nowUtc),
            ReceivableCaseId = receivableCaseId,
            Type = type,
            Summary = Guard.Truncate(Guard.RequiredText(summary, int.MaxValue, "Die Zusammenfassung"), SummaryMaxLength),
            ActorType = actor,
            OccurredAtUtc = nowUtc
        };
    }
}

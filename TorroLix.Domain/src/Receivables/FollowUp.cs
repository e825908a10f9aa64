/*
 * Models one follow-up of a receivable case. Only code in this assembly can create or change it,
 * because Create and every state change are internal. Create starts it Open with the given due
 * date. Complete and Cancel both go through Close, which sets the final status and stamps
 * CompletedAtUtc. Reschedule moves only the due date.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Receivables;

/// <summary>Eine Wiedervorlage eines Forderungsvorgangs; geändert wird sie nur über den Vorgang.</summary>
public sealed class FollowUp
{
    private FollowUp() { }

    public Guid Id { get; private set; }

    public Guid ReceivableCaseId { get; private set; }

    public FollowUpReason Reason { get; private set; }

    public FollowUpStatus Status { get; private set; }

    public DateOnly DueDate { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; }

    /// <summary>
    /// Set on cancellation as well as completion, so a value here does not mean the work was done.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; private set; }

    public bool IsOpen => Status == FollowUpStatus.Open;

    internal static FollowUp Create(Guid receivableCaseId, FollowUpReason reason, DateOnly dueDate, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Rejects 0 and any cast number outside 1 to 3. The due date is taken as given.
        if (!Enum.IsDefined(reason))
            throw new DomainRuleViolationException("Unbekannter Grund der Wiedervorlage.");

        return new FollowUp
        {
            Id = Guard.NewId(nowUtc),
            ReceivableCaseId = receivableCaseId,
            Reason = reason,
            Status = FollowUpStatus.Open,
            DueDate = dueDate,
            CreatedAtUtc = nowUtc
        };
    }

    internal void Complete(DateTimeOffset nowUtc) => Close(FollowUpStatus.Completed, nowUtc);

    internal void Cancel(DateTimeOffset nowUtc) => Close(FollowUpStatus.Cancelled, nowUtc);

    /// <summary>
    /// Sets only DueDate and does not read Status.
    /// </summary>
    internal void Reschedule(DateOnly dueDate) => DueDate = dueDate;

    private void Close(FollowUpStatus status, DateTimeOffset nowUtc)
    {
        Status = status;
        // Guard.Utc checks the time and returns it, so the check and the assignment happen in one
        // step.
        CompletedAtUtc = Guard.Utc(nowUtc);
    }
}

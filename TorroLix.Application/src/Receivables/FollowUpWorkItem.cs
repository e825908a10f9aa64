using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

/// <summary>
/// A follow-up row joined with its invoice and case data. DueState is fixed at build time against
/// one calendar day, so it goes stale if the list is kept past midnight.
/// </summary>
public sealed record FollowUpWorkItem(
    Guid FollowUpId,
    Guid ReceivableCaseId,
    FollowUpReason Reason,
    FollowUpStatus Status,
    DateOnly DueDate,
    FollowUpDueState DueState,
    DateTimeOffset? CompletedAtUtc,
    DateOnly? CompletedDate,
    string CustomerName,
    string InvoiceNumber,
    Money OpenAmount,
    InvoiceStatus InvoiceStatus,
    ReceivableStatus CaseStatus)
{
    public bool IsOpen => Status == FollowUpStatus.Open;

    /// <summary>
    /// Änderungen sind nur an offenen Punkten und nur am aktiven (nicht am erledigten) Vorgang möglich.
    /// </summary>
    public bool CanChange => IsOpen && CaseStatus != ReceivableStatus.Closed;

    /// <summary>
    /// Carries the due date along with both ids, so an action can be tied to the exact row the user
    /// saw.
    /// </summary>
    public FollowUpReference Reference => new(ReceivableCaseId, FollowUpId, DueDate);
}

/*
 * Enumerations for the receivable workflow: the rule that applied, the reason given for an action,
 * and a work priority.
 */
namespace TorroLix.Domain.Receivables.Workflow;

public enum WorkflowRule
{
    Settled = 1,

    ClosedWithOpenAmount = 2,

    MissingFromSource = 3,

    Dispute = 4,

    PaymentPromise = 5,

    NotOverdue = 6,

    Overdue = 7
}

/// <summary>
/// Twelve reasons, each numbered explicitly, so a new one needs 13 or above.
/// </summary>
public enum ActionReason
{
    InvoicePaid = 1,
    ClosedWithOpenAmount = 2,
    MissingFromSource = 3,
    DisputeOpen = 4,
    DisputeReviewScheduled = 5,
    PaymentPromiseActive = 6,
    PaymentPromiseOverdue = 7,
    NotYetDue = 8,
    DueToday = 9,
    WithinGracePeriod = 10,
    FollowUpDue = 11,
    Overdue = 12
}

/// <summary>
/// Lower numbers mean more urgent work: CriticalReview is 1 and Low is 4. Sorting ascending by
/// value therefore puts critical work first.
/// </summary>
public enum WorkPriority
{
    CriticalReview = 1,
    High = 2,
    Normal = 3,
    Low = 4
}

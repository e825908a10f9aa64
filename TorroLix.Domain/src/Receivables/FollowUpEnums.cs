/*
 * Why a follow-up exists, and whether it is open, completed or cancelled. FollowUp.IsOpen tests
 * for Open.
 */
namespace TorroLix.Domain.Receivables;

public enum FollowUpReason
{
    PaymentPromiseCheck = 1,
    DisputeReview = 2,
    General = 3
}

public enum FollowUpStatus
{
    Open = 1,
    Completed = 2,
    Cancelled = 3
}

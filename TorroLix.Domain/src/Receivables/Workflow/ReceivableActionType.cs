/*
 * The next action the workflow suggests for a case. NoAction is numbered 1, not 0.
 */
namespace TorroLix.Domain.Receivables.Workflow;

public enum ReceivableActionType
{
    NoAction = 1,
    ReviewRequired = 2,
    PrepareReminder = 3,
    FollowUpPaymentPromise = 4,
    ResolveDispute = 5,
    ReviewMissingFromSource = 6
}

/*
 * States and filters for follow-ups and the work queue; FollowUpDueState and
 * FollowUpWorkListFilter start at 0, so Overdue and Open are their defaults, while WorkQueueFilter
 * starts at 1.
 */
namespace TorroLix.Application.Receivables;

public enum FollowUpDueState
{
    Overdue = 0,
    Today = 1,
    Upcoming = 2,
    Done = 3
}

public enum FollowUpWorkListFilter
{
    Open = 0,
    Overdue = 1,
    Today = 2,
    Upcoming = 3,
    Done = 4,
    All = 5
}

public enum WorkQueueFilter
{
    All = 1,
    DueToday,
    Overdue,
    PaymentPromises,
    Disputes,
    Reviews
}

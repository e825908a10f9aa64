/*
 * Filters for the communication list; All is set to 1, so the default value 0 matches no member,
 * and NeedsReview is 6.
 */
namespace TorroLix.Application.Communications;

public enum CommunicationFilter
{
    All = 1,
    Unassigned,
    Assigned,
    Inbound,
    Outbound,
    NeedsReview
}

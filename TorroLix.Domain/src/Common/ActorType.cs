/*
 * Says whether a user or the system acted. AiReviewDecision always records User.
 */
namespace TorroLix.Domain.Common;

public enum ActorType
{
    User = 1,
    System = 2
}

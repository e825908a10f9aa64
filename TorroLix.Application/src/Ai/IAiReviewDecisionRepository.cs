/*
 * Looks up the AI review decision for an analysis id, which may be null, or adds a new decision.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

public interface IAiReviewDecisionRepository
{
    Task<AiReviewDecision?> GetByAnalysisAsync(Guid aiAnalysisId, CancellationToken cancellationToken);

    void Add(AiReviewDecision decision);
}

using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>There is at most one AI configuration; it is loaded with tracking so it can be changed.</summary>
internal sealed class EfAiConfigurationRepository(TorroLixDbContext context) : IAiConfigurationRepository
{
    public Task<AiConfiguration?> GetAsync(CancellationToken cancellationToken)
        => context.AiConfigurations.OrderBy(c => c.CreatedAtUtc).FirstOrDefaultAsync(cancellationToken)!;

    public void Add(AiConfiguration configuration)
    {
        context.AiConfigurations.Add(configuration);
    }
}

/// <summary>The latest analysis of a message is the basis of every proposal; older ones stay as history.</summary>
internal sealed class EfAiAnalysisRepository(TorroLixDbContext context) : IAiAnalysisRepository
{
    public Task<AiAnalysis?> GetLatestAsync(Guid communicationMessageId, CancellationToken cancellationToken)
        => context.AiAnalyses
            .Where(a => a.CommunicationMessageId == communicationMessageId)
            .OrderByDescending(a => a.CreatedAtUtc)
            .ThenByDescending(a => a.Id)
            .FirstOrDefaultAsync(cancellationToken)!;

    public void Add(AiAnalysis analysis)
    {
        context.AiAnalyses.Add(analysis);
    }
}

/// <summary>An analysis has at most one decision (unique index on AiAnalysisId).</summary>
internal sealed class EfAiReviewDecisionRepository(TorroLixDbContext context) : IAiReviewDecisionRepository
{
    public Task<AiReviewDecision?> GetByAnalysisAsync(Guid aiAnalysisId, CancellationToken cancellationToken)
        => context.AiReviewDecisions.SingleOrDefaultAsync(d => d.AiAnalysisId == aiAnalysisId, cancellationToken)!;

    public void Add(AiReviewDecision decision)
    {
        context.AiReviewDecisions.Add(decision);
    }
}

using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// Repository for persisted AI analysis results (append-only history per communication message).
/// </summary>
public interface IAiAnalysisRepository
{
    /// <summary>Gets the newest analysis, or <c>null</c> when none exists.</summary>
    /// <param name="communicationMessageId">The communication message.</param>
    Task<AiAnalysis?> GetLatestAsync(Guid communicationMessageId, CancellationToken cancellationToken);

    /// <summary>Stages a new analysis result (previous results stay untouched).</summary>
    void Add(AiAnalysis analysis);
}

/*
 * Describes one AI backend: it reports its provider type, maps each task type to a model id, and
 * tests or runs completions.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

public interface IAiProvider
{
    AiProviderType ProviderType { get; }

    string GetModelId(AiTaskType taskType);

    /// <summary>
    /// The API key is passed in on each call instead of being held by the provider, so the same
    /// instance can work with different keys.
    /// </summary>
    Task<AiCallStatus> TestConnectionAsync(AiApiKey apiKey, CancellationToken cancellationToken);

    Task<AiCompletionResult> CompleteAsync(
        AiCompletionRequest request, AiApiKey apiKey, CancellationToken cancellationToken);
}

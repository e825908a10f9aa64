/*
 * Fixes the model, output token limit, OpenAI reasoning effort and per-attempt timeout for each
 * provider and task pair. A provider reads the profile both for the request body and for the
 * transport timeout.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Ai;

/// <summary>Modell, Ausgabegrenze, Denkaufwand (nur OpenAI) und Zeitlimit einer Aufgabe bei einem Anbieter.</summary>
internal sealed record AiModelProfile(string ModelId, int MaxOutputTokens, string? OpenAiReasoningEffort, TimeSpan Timeout);

/// <summary>Das feste Modell je Anbieter und Aufgabe.</summary>
internal static class AiModelCatalog
{
    /// <summary>
    /// A pair with no entry throws ArgumentOutOfRangeException, which names the provider parameter
    /// even when the task is the unknown part.
    /// </summary>
    public static AiModelProfile Get(AiProviderType provider, AiTaskType task) => (provider, task) switch
    {
        (AiProviderType.OpenAI, AiTaskType.Classification) => new("gpt-5-mini", 2000, "low", TimeSpan.FromSeconds(60)),
        (AiProviderType.OpenAI, AiTaskType.DraftReply) => new("gpt-5-mini", 4000, "low", TimeSpan.FromSeconds(90)),
        (AiProviderType.Anthropic, AiTaskType.Classification) => new("claude-haiku-4-5", 1000, null, TimeSpan.FromSeconds(60)),
        (AiProviderType.Anthropic, AiTaskType.DraftReply) => new("claude-haiku-4-5", 2000, null, TimeSpan.FromSeconds(90)),
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "Kein Modell für diesen Anbieter und diese Aufgabe.")
    };
}

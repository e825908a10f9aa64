using TorroLix.Application.Security;
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

// The AI API keys (Anthropic / OpenAI) are independent secret entries, one per
// provider, so a user holding only one AI key can still save it without touching the other.
public static class AiSecrets
{
    /// <summary>
    /// Each provider maps to its own fixed key name; renaming one makes a stored key unreachable.
    /// </summary>
    public static SecretKey KeyFor(AiProviderType providerType) => providerType switch
    {
        AiProviderType.Anthropic => AnthropicKey,
        AiProviderType.OpenAI => OpenAiKey,
        _ => throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "Unbekannter AI-Anbieter.")
    };

    private static readonly SecretKey AnthropicKey = SecretKey.Create("ai.anthropic.api-key");
    private static readonly SecretKey OpenAiKey = SecretKey.Create("ai.openai.api-key");
}

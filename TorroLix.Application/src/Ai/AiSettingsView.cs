using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

// The non-secret AI settings, as shown on the Einstellungen → AI page.
//
// ProviderType is null while AI is switched off (anbieter "Kein AI-Anbieter"). The two key
// flags tell the UI whether a key is already stored FOR EACH PROVIDER; the key itself is not part
// of this view.
public sealed record AiSettingsView(
    AiProviderType? ProviderType,
    bool ClassificationEnabled,
    bool DraftingEnabled,
    bool AnthropicKeyStored,
    bool OpenAiKeyStored)
{
    /// <summary>
    /// Every provider other than Anthropic reports the OpenAI flag, including any added later.
    /// </summary>
    public bool HasKey(AiProviderType providerType) => providerType switch
    {
        AiProviderType.Anthropic => AnthropicKeyStored,
        _ => OpenAiKeyStored
    };
}

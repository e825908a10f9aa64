using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// What the Receivable Center needs to render its AI section. <see cref="ActiveProvider"/> is
/// null whenever the store has no <c>Active</c> provider; the UI then says "AI disabled" and
/// <see cref="UnavailableReason"/> carries the display string.
/// </summary>
public sealed record AiPanelState(
    AiProviderType? ActiveProvider,
    bool ClassificationAvailable,
    bool DraftingAvailable,
    string? UnavailableReason,
    AiAnalysisView? Latest);

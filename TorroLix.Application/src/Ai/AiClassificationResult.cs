using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// The orchestrator's typed outcome. <see cref="Analysis"/> is null for every
/// non-<see cref="AiRunStatus.Completed"/> status.
///
/// <see cref="ProviderStatus"/> is populated ONLY for <see cref="AiRunStatus.NotUsed"/>, where
/// it carries the provider's own <see cref="AiCallStatus"/> so the caller can tell
/// "AI disabled" from "AI situation unclear". It is null for <c>Completed</c> and
/// <c>Unavailable</c> - a single global <c>NotUsed</c> would collapse two operational states.
/// </summary>
public sealed record AiClassificationResult(
    AiRunStatus Status,
    AiCallStatus? ProviderStatus,
    AiAnalysisView? Analysis);

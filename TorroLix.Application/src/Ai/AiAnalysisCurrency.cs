/*
 * Decides whether a stored AI classification is still current by rebuilding the classification
 * prompt from the message, its case context, today's date and the route, then comparing the
 * resulting fingerprint with the one saved on the analysis. CurrentFingerprintAsync does the
 * rebuilding, and IsCurrentAsync compares the two strings ordinally, so any difference in
 * characters or case counts as stale.
 */
using TorroLix.Application.Common.Persistence;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Ai;

internal static class AiAnalysisCurrency
{
    public static async Task<string> CurrentFingerprintAsync(
        IUnitOfWork unitOfWork,
        CommunicationMessage message,
        AiAnalysis analysis,
        AiConfiguration? configuration,
        AiProviderResolver providers,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        var context = await AiCaseContextLoader
            .LoadAsync(unitOfWork, message.ReceivableCaseId, false, cancellationToken)
            .ConfigureAwait(false);

        // Uses the configured provider's classification model when a configuration exists and the
        // resolver knows its provider; otherwise it reuses the provider and model recorded on the
        // analysis.
        var route = configuration is not null && providers.Get(configuration.ProviderType) is { } provider
            ? new AiRoute(configuration.ProviderType, provider.GetModelId(AiTaskType.Classification))
            : new AiRoute(analysis.ProviderType, analysis.ModelId);

        return AiPromptBuilder
            .Classification(new AiMessageInput(message.Id, message.Subject, message.NormalizedBody), context, today, route)
            .Fingerprint;
    }

    public static async Task<bool> IsCurrentAsync(
        IUnitOfWork unitOfWork,
        CommunicationMessage message,
        AiAnalysis analysis,
        AiConfiguration? configuration,
        AiProviderResolver providers,
        DateOnly today,
        CancellationToken cancellationToken)
        => string.Equals(
            await CurrentFingerprintAsync(unitOfWork, message, analysis, configuration, providers, today, cancellationToken).ConfigureAwait(false),
            analysis.InputFingerprint,
            StringComparison.Ordinal);
}

/*
 * Answers two questions for an inbound communication message: what the AI panel may offer, and
 * what the classification is. GetPanelAsync only reads. It loads the configuration, the message,
 * the latest analysis and the case context, then works out whether classification and drafting are
 * allowed and why not. ClassifyAsync first takes a per-message lease from the run guard. It reads
 * state in a short unit of work and checks configuration, flag, eligibility and key in a fixed
 * order. It builds a fingerprinted prompt and reuses a valid matching analysis unless forced.
 * Otherwise it calls the provider and appends the outcome in a second write transaction that
 * re-checks for a concurrent result.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Security;
using TorroLix.Application.Common.Time;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Ai;

/// <summary>
/// Use cases for AI-assisted classification of incoming communications: current panel state and classification
/// (idempotent on the input fingerprint).
/// </summary>
public sealed class CommunicationClassificationService
{
    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly ISecretStore _secretStore;
    private readonly AiProviderResolver _providers;
    /// <summary>
    /// Hands out a lease per message and task type; a null lease means another run for the same
    /// message and task already holds it.
    /// </summary>
    private readonly AiRunGuard _guard;
    private readonly IClock _clock;
    private readonly ILogger<CommunicationClassificationService> _logger;

    /// <summary>Creates the service.</summary>
    /// <exception cref="ArgumentNullException">An argument is <c>null</c>.</exception>
    public CommunicationClassificationService(
        IUnitOfWorkFactory unitOfWorkFactory,
        ISecretStore secretStore,
        AiProviderResolver providers,
        AiRunGuard guard,
        IClock clock,
        ILogger<CommunicationClassificationService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _secretStore = secretStore;
        _providers = providers;
        _guard = guard;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Builds the current AI panel state for a communication message (read-only, no provider call).</summary>
    /// <param name="messageId">The communication message.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task<AiPanelState> GetPanelAsync(Guid messageId, CancellationToken cancellationToken)
    {
        // This single unit of work serves every read below, including the case-context load used
        // for the decided check.
        await using var unitOfWork = _unitOfWorkFactory.Create();

        var configuration = await unitOfWork.AiConfiguration.GetAsync(cancellationToken).ConfigureAwait(false);
        var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false);
        var latest = await unitOfWork.AiAnalyses.GetLatestAsync(messageId, cancellationToken).ConfigureAwait(false);

        AiAnalysisView? latestView = null;

        // A stale flag needs both the message and its latest analysis; if the message is gone, no
        // analysis view is shown even when one exists.
        if (latest is not null && message is not null)
        {
            var current = await AiAnalysisCurrency.IsCurrentAsync(
                    unitOfWork,
                    message,
                    latest,
                    configuration,
                    _providers,
                    _clock.GetLocalToday(),
                    cancellationToken)
                .ConfigureAwait(false);

            latestView = ToView(latest, !current);
        }

        // Both allowed flags are false here. The reason text is set only for a missing
        // configuration; a missing message yields a null reason.
        if (configuration is null || message is null)
        {
            return new AiPanelState(null, false, false, configuration is null
                ? "AI ist nicht eingerichtet (Einstellungen)."
                : null, latestView);
        }

        // Only the key's existence is checked; its value is never read for the panel.
        var hasKey = await _secretStore
            .ExistsAsync(AiSecrets.KeyFor(configuration.ProviderType), cancellationToken)
            .ConfigureAwait(false);

        var inbound = message.Direction == CommunicationDirection.Inbound;
        var decided = AiPolicy.IsDecidedDeterministically(
            await AiCaseContextLoader.LoadAsync(unitOfWork, message.ReceivableCaseId, cancellationToken: cancellationToken)
                .ConfigureAwait(false));

        var classificationAllowed = configuration.ClassificationEnabled && hasKey && inbound && !decided;
        // Drafting has one rule more than classification: the message must already be assigned to
        // a receivable case.
        var draftAllowed = configuration.DraftingEnabled && hasKey && inbound && message.ReceivableCaseId is not null && !decided;

        var reasons = new List<string>();

        // The first failing check of missing key, outbound message or decided case becomes the
        // only reason. Flag-specific reasons are collected only when all three pass. For example,
        // with classification off, drafting on and no case assigned, two reasons result, joined by
        // a newline.
        if (!hasKey)
        {
            reasons.Add($"Für {configuration.ProviderType} ist kein API-Key hinterlegt (Einstellungen).");
        }
        else if (!inbound)
        {
            reasons.Add("AI-Funktionen gelten nur für eingehende Nachrichten.");
        }
        else if (decided)
        {
            reasons.Add("Die Rechnung ist bezahlt bzw. der Vorgang abgeschlossen – keine AI-Analyse erforderlich (feste Regel vor AI).");
        }
        else
        {
            if (!configuration.ClassificationEnabled)
            {
                reasons.Add("Die AI-Klassifikation ist in den Einstellungen deaktiviert.");
            }

            if (!configuration.DraftingEnabled)
            {
                reasons.Add("AI-Antwortentwürfe sind in den Einstellungen deaktiviert.");
            }
            else if (message.ReceivableCaseId is null)
            {
                reasons.Add("Antwortentwürfe nur für eindeutig zugeordnete Nachrichten – bitte zuerst zuordnen.");
            }
        }

        // An empty list gives a null reason rather than an empty string.
        var reason = reasons.Count == 0 ? null : string.Join("\n", reasons);

        return new AiPanelState(configuration.ProviderType, classificationAllowed, draftAllowed, reason, latestView);
    }

    /// <summary>
    /// Classifies a communication message with the configured AI provider. Idempotent: reuses the current result of the same
    /// input fingerprint unless <paramref name="force"/> is <c>true</c>; nothing is persisted when the provider fails.
    /// </summary>
    /// <param name="messageId">The communication message.</param>
    /// <param name="force">Whether to re-run even if a current analysis exists.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task<AiClassificationResult> ClassifyAsync(Guid messageId, bool force, CancellationToken cancellationToken)
    {
        // The using declaration keeps the lease until the method returns, so it covers the
        // provider call and the final write, not just the reads.
        using var lease = _guard.TryEnter(messageId, AiTaskType.Classification);

        if (lease is null)
        {
            return new AiClassificationResult(AiRunStatus.AlreadyRunning, null, null);
        }

        AiConfiguration? configuration;
        CommunicationMessage? message;
        AiCaseContext? context;
        AiAnalysis? latest;

        // This unit of work is disposed before the provider call, so no database scope stays open
        // during the network round trip.
        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            configuration = await unitOfWork.AiConfiguration.GetAsync(cancellationToken).ConfigureAwait(false);
            message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false);

            context = message is null
                ? null
                : await AiCaseContextLoader.LoadAsync(unitOfWork, message.ReceivableCaseId, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

            latest = await unitOfWork.AiAnalyses.GetLatestAsync(messageId, cancellationToken).ConfigureAwait(false);
        }

        // The check order decides the status. With no resolvable provider the result is
        // NotConfigured, even if classification is off and no key exists; with a provider,
        // classification off and no key, it is Disabled, not MissingKey.
        if (configuration is null || _providers.Get(configuration.ProviderType) is not { } provider)
        {
            return new AiClassificationResult(AiRunStatus.NotConfigured, null, null);
        }

        if (!configuration.ClassificationEnabled)
        {
            return new AiClassificationResult(AiRunStatus.Disabled, null, null);
        }

        if (message is null || message.Direction != CommunicationDirection.Inbound || AiPolicy.IsDecidedDeterministically(context))
        {
            return new AiClassificationResult(AiRunStatus.NotAllowed, null, null);
        }

        // The key is read as plain text here and is wrapped in AiApiKey only for the provider
        // call.
        var apiKey = await _secretStore.TryGetAsync(AiSecrets.KeyFor(configuration.ProviderType), cancellationToken)
            .ConfigureAwait(false);

        if (string.IsNullOrEmpty(apiKey))
        {
            return new AiClassificationResult(AiRunStatus.MissingKey, null, null);
        }

        var today = _clock.GetLocalToday();
        var modelId = provider.GetModelId(AiTaskType.Classification);
        var prompt = AiPromptBuilder.Classification(Input(message), context!, today, new AiRoute(configuration.ProviderType, modelId));

        // An InvalidOutput analysis never counts as current, so a message whose last run was
        // invalid is always re-sent to the provider.
        if (!force && latest is not null && IsCurrent(latest, prompt.Fingerprint))
        {
            return new AiClassificationResult(AiRunStatus.Reused, null, ToView(latest, isStale: false));
        }

        var stopwatch = Stopwatch.StartNew();
        _logger.LogInformation(
            "AI-Klassifikation gestartet ({Provider}, {Task}).",
            configuration.ProviderType,
            AiTaskType.Classification);

        var result = await provider.CompleteAsync(prompt.Request, AiApiKey.Create(apiKey), cancellationToken).ConfigureAwait(false);

        // Only Success and InvalidResponse go on. Any other status, for example RateLimited,
        // returns ProviderError carrying that provider status, and no analysis is stored.
        if (result.Status is not AiCallStatus.Success and not AiCallStatus.InvalidResponse)
        {
            _logger.LogWarning(
                "AI-Klassifikation fehlgeschlagen ({Provider}, {Status}, {Duration} ms); nichts gespeichert.",
                configuration.ProviderType,
                result.Status,
                stopwatch.ElapsedMilliseconds);

            return new AiClassificationResult(AiRunStatus.ProviderError, result.Status, null);
        }

        // InvalidResponse: the raw output is not stored, only provider, validation result and duration are logged.
        var parsed = result.IsSuccess ? AiOutputParsers.ParseClassification(result.OutputText, today) : null;

        _logger.LogInformation(
            "AI-Klassifikation beendet ({Provider}, Validierung {Validation}, {Duration} ms).",
            configuration.ProviderType,
            parsed is null ? "ungültig" : "gültig",
            stopwatch.ElapsedMilliseconds);

        // This is the last point where cancellation aborts. The write below uses
        // CancellationToken.None, so once it starts it is not cut off halfway.
        cancellationToken.ThrowIfCancellationRequested();

        // Parsed is null both for an InvalidResponse and for a successful response the parser
        // rejects. Either way a placeholder record is built with Unknown intent, zero confidence
        // and review required.
        var analysis = parsed is null
            ? AiAnalysis.Create(
                messageId,
                configuration.ProviderType,
                modelId,
                prompt.Fingerprint,
                AiAnalysisOutcome.InvalidOutput,
                CommunicationIntent.Unknown,
                0m,
                null,
                null,
                "Die Antwort des AI-Anbieters war ungültig und wurde verworfen.",
                requiresHumanReview: true,
                _clock.UtcNow)
            : AiAnalysis.Create(
                messageId,
                configuration.ProviderType,
                modelId,
                prompt.Fingerprint,
                AiAnalysisOutcome.Valid,
                parsed.Intent,
                parsed.Confidence,
                parsed.PaymentPromiseDate,
                parsed.InvoiceReference,
                parsed.ReasonShort,
                parsed.RequiresHumanReview,
                _clock.UtcNow);

        // Double-checked reuse: a concurrent classification of the same input (without force) that finished meanwhile wins;
        // force always creates a new history entry.
        await using (var writeUnitOfWork = _unitOfWorkFactory.Create())
        {
            // CancellationToken.None here and below keeps the transaction, the re-check and the
            // save from being cancelled after the provider has already been paid for.
            await writeUnitOfWork.BeginWriteTransactionAsync(CancellationToken.None).ConfigureAwait(false);

            if (!force)
            {
                var concurrent = await writeUnitOfWork.AiAnalyses
                    .GetLatestAsync(messageId, CancellationToken.None)
                    .ConfigureAwait(false);

                // Returning here disposes the write unit of work without SaveChangesAsync, so the
                // analysis built above is dropped in favour of the concurrent one.
                if (concurrent is not null && IsCurrent(concurrent, prompt.Fingerprint))
                {
                    return new AiClassificationResult(AiRunStatus.Reused, null, ToView(concurrent, isStale: false));
                }
            }

            // Add only appends; earlier analyses of this message remain, and GetLatestAsync will
            // return this one afterwards.
            writeUnitOfWork.AiAnalyses.Add(analysis);
            await writeUnitOfWork.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // A freshly stored result is never stale, and the provider status slot is null because the
        // call succeeded or was handled.
        return new AiClassificationResult(AiRunStatus.Completed, null, ToView(analysis, isStale: false));
    }

    /// <summary>
    /// Requires a valid outcome and an exact ordinal fingerprint match; any difference, even in
    /// letter case, forces a new run.
    /// </summary>
    private static bool IsCurrent(AiAnalysis analysis, string fingerprint) =>
        analysis.Outcome == AiAnalysisOutcome.Valid &&
        string.Equals(analysis.InputFingerprint, fingerprint, StringComparison.Ordinal);

    /// <summary>
    /// The prompt receives the normalized body together with the subject and the message id.
    /// </summary>
    private static AiMessageInput Input(CommunicationMessage message) =>
        new(message.Id, message.Subject, message.NormalizedBody);

    /// <summary>
    /// Copies the stored analysis field by field; only the stale flag comes from the caller.
    /// </summary>
    private static AiAnalysisView ToView(AiAnalysis analysis, bool isStale) =>
        new(
            analysis.Id,
            analysis.ProviderType,
            analysis.ModelId,
            analysis.Outcome,
            analysis.Intent,
            analysis.Confidence,
            analysis.PaymentPromiseDate,
            analysis.InvoiceReference,
            analysis.ReasonShort,
            analysis.RequiresHumanReview,
            analysis.CreatedAtUtc,
            isStale);
}

/*
 * Creates an AI reply draft for one inbound message and only stores it as a draft through
 * OutboundMailService. CreateAsync takes a guard lease for the message, then reads the
 * configuration, message and case context in one short unit of work. It then checks the provider,
 * the enabled flag, the message direction and case link, recipient eligibility and the API key.
 * Each refusal returns an AiDraftResult status rather than an exception. The provider output must
 * pass ParseDraft before anything is saved. The save is checked against the case version captured
 * by PrepareAsync.
 */
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.Application.Security;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Communications;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace TorroLix.Application.Ai;

/// <summary>
/// Erstellt per AI einen Antwortentwurf auf eine eingehende Nachricht. Es wird
/// nie eine Nachricht versendet, nur ein Entwurf zur Freigabe gespeichert.
/// </summary>
public sealed class AiReplyDraftService(
    IUnitOfWorkFactory unitOfWorkFactory,
    ISecretStore secretStore,
    AiProviderResolver providers,
    AiRunGuard guard,
    OutboundMailService outbound,
    IClock clock,
    ILogger<AiReplyDraftService> logger) {

    /// <summary>
    /// Every dependency is checked for null when the service is constructed, so a missing service
    /// fails here rather than during CreateAsync.
    /// </summary>
    private readonly IUnitOfWorkFactory _unitOfWorkFactory =
        unitOfWorkFactory ?? throw new ArgumentNullException(nameof(unitOfWorkFactory));
    private readonly ISecretStore _secretStore =
        secretStore ?? throw new ArgumentNullException(nameof(secretStore));
    private readonly AiProviderResolver _providers =
        providers ?? throw new ArgumentNullException(nameof(providers));
    private readonly AiRunGuard _guard =
        guard ?? throw new ArgumentNullException(nameof(guard));
    private readonly OutboundMailService _outbound =
        outbound ?? throw new ArgumentNullException(nameof(outbound));
    private readonly IClock _clock =
        clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly ILogger<AiReplyDraftService> _logger =
        logger ?? throw new ArgumentNullException(nameof(logger));

    public async Task<AiDraftResult> CreateAsync(Guid messageId,
        CancellationToken cancellationToken) {
        // The lease lives until the method returns. A second concurrent request for the same
        // message id and DraftReply task gets AlreadyRunning instead of a duplicate provider call.
        using var lease = _guard.TryEnter(messageId, AiTaskType.DraftReply);
        if (lease is null) return new AiDraftResult(AiRunStatus.AlreadyRunning, null, null, null);

        AiConfiguration? configuration;
        CommunicationMessage? message;
        AiCaseContext? context;
        // The unit of work is disposed before the provider call, so none stays open during the AI
        // request. The save later goes through OutboundMailService instead.
        await using (var unitOfWork = _unitOfWorkFactory.Create()) {
            configuration = await unitOfWork.AiConfiguration.GetAsync(cancellationToken)
                                            .ConfigureAwait(false);
            message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken)
                                       .ConfigureAwait(false);
            // The context is loaded only when the message exists; a null context is rejected with
            // NotAllowed below.
            context = message is null
                ? null
                : await AiCaseContextLoader.LoadAsync(unitOfWork, message.ReceivableCaseId,
                                                       includeCustomer: true,
                                                       cancellationToken).ConfigureAwait(false);
        }
        // Missing configuration and an unresolved provider both map to NotConfigured. The resolver
        // returns null when no adapter, or more than one, is registered for the type.
        var provider = configuration is null ? null : _providers.Get(configuration.ProviderType);
        if (configuration is null || provider is null)
            return new AiDraftResult(AiRunStatus.NotConfigured, null, null, null);
        // Configuration is checked before the message, so disabled drafting is reported even for a
        // message that would be refused.
        if (!configuration.DraftingEnabled)
            return new AiDraftResult(AiRunStatus.Disabled, null, null, null);

        // Auf die Eingangsnachricht antworten wir nur, wenn sie einem eindeutigen
        // Vorgang zugeordnet ist.
        if (message is not { Direction: CommunicationDirection.Inbound,
                             ReceivableCaseId: { } caseId } || context is null)
            return new AiDraftResult(AiRunStatus.NotAllowed, null, null,
                "Antwortentwürfe sind nur für eingehende, eindeutig einem Vorgang zugeordnete Nachrichten möglich.");

        // PrepareAsync supplies the block reason, the recipient and the case version; that version
        // is passed to the save so concurrent case changes are detected.
        var proposal = await _outbound.PrepareAsync(caseId, DraftKind.General,
            cancellationToken).ConfigureAwait(false);
        if (proposal.BlockReason is { } reason)
            return new AiDraftResult(AiRunStatus.NotAllowed, null, null,
                OutboundMailBlockedException.TextOf(reason));
        if (proposal.Recipient is null)
            return new AiDraftResult(AiRunStatus.NotAllowed, null, null,
                "Für den Kunden ist keine gültige E-Mail-Adresse hinterlegt.");

        // The secret is read only after all other checks pass. A missing or empty value gives
        // MissingKey.
        var apiKeyValue = await _secretStore.TryGetAsync(
            AiSecrets.KeyFor(configuration.ProviderType), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(apiKeyValue))
            return new AiDraftResult(AiRunStatus.MissingKey, null, null, null);

        var modelId = provider.GetModelId(AiTaskType.DraftReply);
        // The prompt uses the clock's local date and the same route values that are stored with
        // the draft along with prompt.Fingerprint.
        var prompt = AiPromptBuilder.DraftReply(
            new AiMessageInput(message.Id, message.Subject, message.NormalizedBody),
            context, _clock.GetLocalToday(), new AiRoute(configuration.ProviderType, modelId));
        var timer = Stopwatch.StartNew();
        _logger.LogInformation("AI-Antwortentwurf gestartet ({Provider}, {Task}).",
            configuration.ProviderType, AiTaskType.DraftReply);
        var outcome = await provider.CompleteAsync(prompt.Request, AiApiKey.Create(apiKeyValue),
            cancellationToken).ConfigureAwait(false);
        // A failed call is not parsed. A successful call whose text ParseDraft rejects is also
        // treated as invalid.
        var validated = outcome.IsSuccess ? AiOutputParsers.ParseDraft(outcome.OutputText) : null;
        _logger.LogInformation("AI-Antwortentwurf beendet ({Provider}, {Status}, Validierung {Validation}, {Duration} ms).",
            configuration.ProviderType, outcome.Status,
            validated is null ? "ungültig" : "gültig", timer.ElapsedMilliseconds);
        // Example: the provider succeeds but ParseDraft returns null, giving ProviderError with
        // InvalidResponse. If the provider fails with status S, the result is ProviderError with
        // S.
        if (validated is null)
            return new AiDraftResult(AiRunStatus.ProviderError,
                outcome.IsSuccess ? AiCallStatus.InvalidResponse : outcome.Status,
                null, null);

        // This is the last cancellation point. After it, the save runs with CancellationToken.None
        // so it cannot stop halfway.
        cancellationToken.ThrowIfCancellationRequested();
        // An empty AI subject falls back to a subject derived from the incoming message.
        var subject = validated.Subject.Length > 0 ? validated.Subject : DefaultSubject(message.Subject);
        try {
            // Speicherphase bewusst ohne den eingehenden Request-Abbruch: sie darf
            // nach Zielprüfung und Abgleich nicht halb hängen bleiben.
            var id = await _outbound.CreateAiReplyDraftAsync(new AiReplyDraftInput(
                caseId, proposal.CaseVersion, proposal.Recipient, messageId, subject,
                validated.Body, configuration.ProviderType, modelId, prompt.Fingerprint),
                CancellationToken.None).ConfigureAwait(false);
            return new AiDraftResult(AiRunStatus.Completed, null,
                new AiReplyDraft(id, caseId, subject, validated.Body,
                    proposal.CaseVersion, configuration.ProviderType), null);
        } catch (Exception ex) when (ex is ReceivableCaseChangedException or
                                       DraftOutdatedException or
                                       OutboundMailBlockedException) {
            // The three caught exceptions mean the case, the address or the assignment changed
            // after preparation. No draft was saved, and the caller is told to reload.
            return new AiDraftResult(AiRunStatus.Outdated, null, null,
                "Vorgang, Kundenadresse oder Zuordnung haben sich während der Erstellung geändert. Es wurde kein Entwurf gespeichert; bitte neu laden.");
        }
    }

    /// <summary>
    /// The length limit is reduced by 4 to leave room for the 4-character prefix "AW: ". If
    /// SingleLine yields null, the fixed text "Ihre Nachricht" is used instead.
    /// </summary>
    private static string DefaultSubject(string? originalSubject)
        => MessageText.SingleLine(originalSubject, CommunicationMessage.SubjectMaxLength - 4) is { } subject ? $"AW: {subject}" : "Ihre Nachricht";
}

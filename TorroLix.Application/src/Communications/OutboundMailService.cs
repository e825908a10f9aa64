/*
 * Runs outgoing customer email for a receivable case, from a proposal through a stored draft and
 * an explicit approval to the actual send. Every public method opens its own unit of work, and the
 * writing ones begin a write transaction. Each loads the case, invoice and customer through
 * LoadCaseAsync and repeats the relevant checks (version, recipient, policy, answered message, AI
 * inputs) before it changes anything. Approval stores the case version fingerprint. StartSendAsync
 * later compares that fingerprint, so anything that changes the case or invoice after approval
 * stops the send. SendAsync chains StartSendAsync, the mail server call and RecordResultAsync, and
 * RecoverInterruptedSendsAsync closes out attempts that never reached the last step.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Email;
using TorroLix.Application.Receivables;
using TorroLix.Application.Security;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Communications;

/// <summary>
/// Erstellt und prüft einen <see cref="CommunicationDraft"/>, sendet ihn nur nach ausdrücklicher Freigabe.
/// </summary>
/// <remarks>
/// Dreiphasig, damit die Datenbank nie ungesichert auf den Mailserver wartet: (1) Transaktion – Entwurf als gesendet
/// festschreiben (Idempotenz), (2) SMTP-Versand ohne Datenbanktransaktion, (3) kurze Transaktion für das Ergebnis.
/// Scheitert Phase (3) am Speichern, ist der Ausgang unklar: der Entwurf bleibt gesendet, kein Wiederversand.
/// </remarks>
public sealed class OutboundMailService
{
    /// <summary>
    /// Entity type names written into audit entries, so log rows can be tied back to a message id
    /// or a draft id.
    /// </summary>
    private const string MessageEntityType = "CommunicationMessage";
    private const string DraftEntityType = "CommunicationDraft";

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IEmailService _emailService;
    private readonly ISecretStore _secretStore;
    private readonly IClock _clock;
    /// <summary>
    /// Passed to ReceivableWorkflow.Evaluate in LoadCaseAsync; it shapes the action proposal that
    /// the outbound policy checks.
    /// </summary>
    private readonly WorkflowSettings _settings;
    private readonly ILogger<OutboundMailService> _logger;

    public OutboundMailService(
        IUnitOfWorkFactory unitOfWorkFactory,
        IEmailService emailService,
        ISecretStore secretStore,
        IClock clock,
        WorkflowSettings settings,
        ILogger<OutboundMailService> logger)
    {
        // Each dependency is checked here, so a missing registration fails at construction rather
        // than in the middle of a send.
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(emailService);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _emailService = emailService;
        _secretStore = secretStore;
        _clock = clock;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Baut einen Antwort- oder Mahn-Vorschlag aus dem Vorgang und den Mailboxdaten auf.
    /// </summary>
    /// <remarks>
    /// Ist der Anstoß blockiert, trägt der Vorschlag den Grund statt Betreff und Text. Es entsteht noch nichts; ein
    /// echter Entwurf wird erst mit <see cref="CreateDraftAsync"/> angelegt.
    /// </remarks>
    public async Task<DraftProposal> PrepareAsync(
        Guid receivableCaseId,
        DraftKind kind,
        CancellationToken cancellationToken)
    {
        // No transaction is begun and nothing is saved, because this method only reads to build a
        // proposal.
        await using var unitOfWork = _unitOfWorkFactory.Create();

        var context = await LoadCaseAsync(unitOfWork, receivableCaseId, cancellationToken).ConfigureAwait(false);
        // The configuration may be null when no mailbox is set up; FromAddress is then null
        // instead of throwing.
        var configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);

        // A non-null reason means the requested kind is not allowed right now; subject and body
        // are then left empty.
        var blockReason = OutboundMailPolicy.GetBlockReason(kind, context.Facts, context.Proposal);
        var signatures = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // The argument after CaseVersion is always evaluated for DraftKind.PaymentReminder, whatever kind
        // was requested.
        return new DraftProposal(
            ReceivableCaseId: receivableCaseId,
            Kind: kind,
            FromAddress: configuration?.EmailAddress,
            Recipient: EmailAddresses.TryNormalize(context.Customer.Email),
            Subject: blockReason is null ? OutboundTexts.Subject(kind, context.Invoice.InvoiceNumber) : string.Empty,
            Body: blockReason is null ? OutboundTexts.Body(kind, context.Invoice) : string.Empty,
            BlockReason: blockReason,
            CaseVersion: context.Version,
            OutboundMailPolicy.GetBlockReason(DraftKind.PaymentReminder, context.Facts, context.Proposal),
            EmailSignatureService.ToViews(signatures));
    }

    /// <summary>
    /// Beendet Versandversuche, die bei einer unterbrochenen Anwendung im Zustand „wird versendet“ stecken geblieben sind.
    /// </summary>
    /// <returns>Anzahl der bereinigten Versuche.</returns>
    /// <remarks>
    /// Greift nur bei Versuchen, die länger als <see cref="MailLimits.StaleSendingAfter"/> zurückliegen. Der Ausgang ist
    /// nicht festgestellt; die Versuche werden als „Versand unklar“ markiert und nicht automatisch wiederholt.
    /// </remarks>
    public async Task<int> RecoverInterruptedSendsAsync(CancellationToken cancellationToken)
    {
        // Only one SaveChanges runs, so all markings, case updates and audit entries of a run are
        // stored together or not at all.
        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var now = _clock.UtcNow;
        // Only attempts that started before now minus StaleSendingAfter count. For example, with a
        // limit of 15 minutes, an attempt started 10 minutes ago is left alone because it may
        // still be in progress.
        var interrupted = await unitOfWork.Communications
            .GetSendingStartedBeforeAsync(now - MailLimits.StaleSendingAfter, cancellationToken)
            .ConfigureAwait(false);

        // An empty result returns before SaveChanges, so nothing is written and no warning is
        // logged.
        if (interrupted.Count == 0)
        {
            return 0;
        }

        // OfType<Guid> drops messages without a case, and Distinct loads each case only once, even
        // when several messages share it. This also keeps the keys unique for ToDictionary below.
        var caseIds = interrupted.Select(m => m.ReceivableCaseId).OfType<Guid>().Distinct().ToList();
        var cases = (await unitOfWork.Receivables.GetByIdsAsync(caseIds, cancellationToken).ConfigureAwait(false))
            .ToDictionary(c => c.Id);

        foreach (var message in interrupted)
        {
            // The outcome is marked unknown rather than failed because the server may already have
            // accepted the mail.
            message.MarkDeliveryUnknown(now);

            // A message whose case id is missing or whose case was not found is still marked and
            // audited; only the case update is skipped.
            if (message.ReceivableCaseId is { } caseId
                && cases.TryGetValue(caseId, out var workflow))
            {
                // protectsOpenCase is true, as in the unknown branch of RecordResultAsync, because
                // the mail may have reached the customer. A confirmed send uses false.
                workflow.RecordOutgoingCommunication(message.Subject, protectsOpenCase: true, clearMatching: false, ActorType.System, now);
            }

            unitOfWork.AuditLog.Add(AuditEntry.Create(
                AuditActionType.MailDeliveryUnknown,
                MessageEntityType,
                message.Id.ToString(),
                "Versandversuch wurde unterbrochen (z. B. Programmende) – Ausgang unklar, keine automatische Wiederholung.",
                ActorType.System,
                now));
        }

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogWarning("{Count} unterbrochene Versandversuche als „Versand unklar“ markiert.", interrupted.Count);
        return interrupted.Count;
    }

    /// <summary>
    /// Legt einen neuen Entwurf an. Der Empfänger wird aus der Kundenakte übernommen.
    /// </summary>
    /// <param name="expectedRecipient">Der beim Erstellen angezeigte Empfänger; es wird nichts angelegt, wenn die
    /// Adresse in den Kundenstammdaten davon abweicht.</param>
    /// <param name="expectedVersion">Bildschirmstand des Vorgangs beim Öffnen des Formulars (Optimistische Nebenläufigkeit).</param>
    public async Task<Guid> CreateDraftAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        string expectedRecipient,
        DraftKind kind,
        string subject,
        string body,
        CancellationToken cancellationToken)
    {
        // The version is dereferenced by the later comparison, so a null is rejected before any
        // database work starts.
        ArgumentNullException.ThrowIfNull(expectedVersion);

        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var context = await LoadCaseAsync(unitOfWork, receivableCaseId, cancellationToken).ConfigureAwait(false);
        // Version and policy are checked against what the form showed, before anything about the
        // recipient, so a stale screen fails with ReceivableCaseChangedException first.
        EnsureVersion(context, expectedVersion);
        EnsureAllowed(kind, context);

        // The recipient always comes from the customer record; the caller's expectedRecipient is
        // only used for comparison.
        var recipient = EmailAddresses.TryNormalize(context.Customer.Email);

        // Der für den Entwurf angezeigte Empfänger muss dem aktuellen Kundenstammdatum entsprechen.
        if (!string.Equals(recipient, EmailAddresses.TryNormalize(expectedRecipient), StringComparison.Ordinal))
        {
            throw new DraftOutdatedException(
                "Die E-Mail-Adresse des Kunden hat sich geändert. Es wurde nichts angelegt oder "
                + "versendet; bitte neu laden und den Empfänger prüfen.");
        }

        if (recipient is null)
        {
            throw new DomainRuleViolationException("Für den Kunden ist keine gültige E-Mail-Adresse hinterlegt; der Versand ist gesperrt.");
        }

        // The same instant is not reused here because no audit entry is written for a manual
        // draft.
        var draft = CommunicationDraft.Create(receivableCaseId, kind, recipient, subject, body, _clock.UtcNow);

        unitOfWork.Drafts.Add(draft);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return draft.Id;
    }

    /// <summary>
    /// Legt einen AI-gestützten Antwortentwurf an, nachdem Vorgang, Empfänger, beantwortete Nachricht und AI-Eingaben
    /// geprüft wurden. Versendet wird nichts; der Entwurf braucht eine Freigabe.
    /// </summary>
    public async Task<Guid> CreateAiReplyDraftAsync(AiReplyDraftInput input, CancellationToken cancellationToken)
    {
        // Unlike CreateDraftAsync, a missing customer address is reported as outdated together
        // with a mismatch. This is because the check at 217 tests null first.
        ArgumentNullException.ThrowIfNull(input);

        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var context = await LoadCaseAsync(unitOfWork, input.ReceivableCaseId, cancellationToken).ConfigureAwait(false);
        EnsureVersion(context, input.ExpectedVersion);
        // AI replies are checked under the General kind, whatever the draft will contain.
        EnsureAllowed(DraftKind.General, context);

        var recipient = EmailAddresses.TryNormalize(context.Customer.Email);

        if (recipient is null || !string.Equals(recipient, EmailAddresses.TryNormalize(input.ExpectedRecipient), StringComparison.Ordinal))
        {
            throw new DraftOutdatedException(
                "Die E-Mail-Adresse des Kunden hat sich geändert oder fehlt. Es wurde kein Entwurf angelegt.");
        }

        // The answered message and the AI fingerprint are checked before the draft exists, so a
        // reply to a message that has moved cases, or to changed inputs, is never stored.
        await EnsureSourceMessageAsync(
                unitOfWork, input.SourceMessageId, input.ReceivableCaseId, cancellationToken).ConfigureAwait(false);
        await EnsureAiInputAsync(unitOfWork, input.ReceivableCaseId, input.SourceMessageId,
            input.ProviderType, input.ModelId, input.InputFingerprint, cancellationToken).ConfigureAwait(false);

        var now = _clock.UtcNow;
        var draft = CommunicationDraft.CreateAiReply(
            input.ReceivableCaseId,
            input.SourceMessageId,
            recipient,
            input.Subject,
            input.Body,
            input.ProviderType,
            input.ModelId,
            input.InputFingerprint,
            now);

        unitOfWork.Drafts.Add(draft);
        // The draft and its audit entry are added to the same unit of work and saved by one
        // SaveChanges.
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            AuditActionType.AiDraftCreated,
            DraftEntityType,
            draft.Id.ToString(),
            $"AI-Antwortentwurf erstellt ({input.ProviderType}); nicht versendet, Freigabe erforderlich.",
            ActorType.User,
            now));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return draft.Id;
    }

    /// <summary>
    /// Ändert Betreff und Text eines vorhandenen Entwurfs; der Empfänger bleibt unverändert.
    /// </summary>
    public async Task UpdateDraftAsync(Guid draftId, string subject, string body, CancellationToken cancellationToken)
    {
        // No case version or recipient check happens here; any rule about which draft status may
        // be edited lies in CommunicationDraft.Update.
        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var draft = await LoadDraftAsync(unitOfWork, draftId, cancellationToken).ConfigureAwait(false);
        // No audit entry is written for edits; only approval, AI creation and send steps are
        // audited in this class.
        draft.Update(subject, body, _clock.UtcNow);

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gibt einen Entwurf frei; davor wird nachgeprüft, dass Vorgang und Empfänger noch unverändert sind.
    /// </summary>
    public async Task ApproveAsync(Guid draftId, ReceivableCaseVersion expectedVersion, CancellationToken cancellationToken)
    {
        // expectedVersion is the case version the user saw when approving. It must still match, or
        // approval fails before the draft is touched.
        ArgumentNullException.ThrowIfNull(expectedVersion);

        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var draft = await LoadDraftAsync(unitOfWork, draftId, cancellationToken).ConfigureAwait(false);
        // The case is reloaded through the draft's own case id, not a caller-supplied one, so the
        // checks always apply to the case the draft belongs to.
        var context = await LoadCaseAsync(unitOfWork, draft.ReceivableCaseId, cancellationToken).ConfigureAwait(false);

        EnsureVersion(context, expectedVersion);
        await EnsureSourceMessageAsync(unitOfWork, draft.SourceMessageId, draft.ReceivableCaseId, cancellationToken).ConfigureAwait(false);
        await EnsureAiInputAsync(unitOfWork, draft, cancellationToken).ConfigureAwait(false);
        // The recipient is checked again because the customer is not an input to
        // ReceivableCaseVersion.Of, so an address change would not show up as a version
        // difference.
        EnsureRecipient(draft, context);
        EnsureAllowed(draft.Kind, context);

        var now = _clock.UtcNow;
        // The stored fingerprint is what StartSendAsync compares at send time; any later change to
        // case or invoice makes that comparison fail.
        draft.Approve(context.Version.Fingerprint, now);

        unitOfWork.AuditLog.Add(AuditEntry.Create(
            AuditActionType.DraftApproved,
            DraftEntityType,
            draft.Id.ToString(),
            "Entwurf zum Versand freigegeben.",
            ActorType.User,
            now));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Verwirft einen Entwurf.
    /// </summary>
    public async Task DiscardAsync(Guid draftId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Discarding needs no case checks; whether a draft in its current status may be discarded
        // is left to Discard.
        var draft = await LoadDraftAsync(unitOfWork, draftId, cancellationToken).ConfigureAwait(false);
        // Nothing else is changed and no audit entry is written.
        draft.Discard(_clock.UtcNow);

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sendet einen freigegebenen Entwurf. Liefert <see cref="OutboundSendResult"/> statt eines rethrow bei
    /// verweigerter Übermittlung, da der Versand wegen unbestimmten Ausgangs nicht wiederholt werden darf.
    /// </summary>
    public async Task<OutboundSendResult> SendAsync(Guid draftId, CancellationToken cancellationToken)
    {
        // Only the password's presence is checked here. A missing password stops the send before
        // phase one, so the draft is not submitted and no message record is created.
        if (!await _secretStore.ExistsAsync(MailboxSecrets.PasswordKey, cancellationToken).ConfigureAwait(false))
        {
            throw new MailboxNotConfiguredException();
        }

        // Any exception from phase one propagates to the caller, and the mail server is not
        // contacted.
        var (attempt, connection) = await StartSendAsync(draftId, cancellationToken).ConfigureAwait(false);

        EmailSendResult result;

        try
        {
            // CancellationToken.None keeps a cancellation request from cutting off the transfer
            // halfway. The caller's token only governs phase one.
            result = await _emailService
                .SendAsync(connection, attempt.Message, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unerwarteter Fehler beim Versand; Ausgang unklar.");
            result = new EmailSendResult(EmailSendOutcome.Unknown, EmailOperationStatus.ProtocolError);
        }

        _logger.LogInformation("Versand abgeschlossen: {Outcome} ({Status}).", result.Outcome, result.Status);

        // Phase three opens a new unit of work; the one from phase one was disposed when
        // StartSendAsync returned.
        return await RecordResultAsync(attempt.MessageId, result).ConfigureAwait(false);
    }

    /// <summary>
    /// Only called when the outcome is NotSent. For example, NotSent with Timeout becomes Failed
    /// with reason Timeout, while an unlisted status falls to InvalidConfiguration.
    /// </summary>
    private static OutboundFailureReason FailureOf(EmailOperationStatus status)
        => status switch
        {
            EmailOperationStatus.ConnectionFailed => OutboundFailureReason.ConnectionFailed,
            EmailOperationStatus.TlsFailure => OutboundFailureReason.TlsFailure,
            EmailOperationStatus.AuthenticationFailed => OutboundFailureReason.AuthenticationFailed,
            EmailOperationStatus.AuthenticationMethodNotSupported => OutboundFailureReason.AuthenticationMethodNotSupported,
            EmailOperationStatus.ServerRejected => OutboundFailureReason.Rejected,
            EmailOperationStatus.Timeout => OutboundFailureReason.Timeout,
            _ => OutboundFailureReason.InvalidConfiguration
        };

    /// <summary>
    /// Any difference from the version the caller holds throws, so changes made in between are
    /// never overwritten or approved blindly.
    /// </summary>
    private static void EnsureVersion(CaseContext context, ReceivableCaseVersion expectedVersion)
    {
        if (context.Version != expectedVersion)
        {
            throw new ReceivableCaseChangedException();
        }
    }

    /// <summary>
    /// Compares the address stored in the draft with the current customer email using AreSame.
    /// </summary>
    private static void EnsureRecipient(CommunicationDraft draft, CaseContext context)
    {
        if (!EmailAddresses.AreSame(draft.Recipient, context.Customer.Email))
        {
            throw new DraftOutdatedException(
                "Die E-Mail-Adresse des Kunden hat sich geändert oder fehlt. Es wurde nichts versendet; "
                + "bitte einen neuen Entwurf erstellen.");
        }
    }

    /// <summary>
    /// The same policy call as in PrepareAsync, but a block reason here throws instead of being
    /// shown.
    /// </summary>
    private static void EnsureAllowed(DraftKind kind, CaseContext context)
    {
        var blockReason = OutboundMailPolicy.GetBlockReason(kind, context.Facts, context.Proposal);

        if (blockReason is not null)
        {
            throw new OutboundMailBlockedException(blockReason.Value);
        }
    }

    /// <summary>
    /// Prüft, dass die beantwortete Nachricht noch eingehend und dem Vorgang zugeordnet ist.
    /// </summary>
    private static async Task EnsureSourceMessageAsync(
        IUnitOfWork unitOfWork,
        Guid? sourceMessageId,
        Guid receivableCaseId,
        CancellationToken cancellationToken)
    {
        // Drafts without an answered message, including every manual draft from CreateDraftAsync,
        // skip this check.
        if (sourceMessageId is not { } id)
        {
            return;
        }

        var message = await unitOfWork.Communications.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);

        // The message must still exist, still be inbound and still belong to this case; any one
        // failing throws.
        if (message is null
            || message.Direction != CommunicationDirection.Inbound
            || message.ReceivableCaseId != receivableCaseId)
        {
            throw new DraftOutdatedException(
                "Die beantwortete Nachricht ist diesem Vorgang nicht mehr zugeordnet. Es wurde nichts versendet; "
                + "bitte neu laden.");
        }
    }

    /// <summary>
    /// Three cases: an AI draft with all four AI fields is re-verified, a non-AI draft passes, and
    /// an AI draft missing any field throws.
    /// </summary>
    private async Task EnsureAiInputAsync(
        IUnitOfWork unitOfWork, CommunicationDraft draft, CancellationToken cancellationToken)
    {
        if (draft.Origin == DraftOrigin.Ai
            && draft.SourceMessageId is { } source && draft.AiProvider is { } provider
            && draft.AiModelId is { } model && draft.AiInputFingerprint is { } fingerprint)
        {
            await EnsureAiInputAsync(unitOfWork, draft.ReceivableCaseId, source, provider, model, fingerprint, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (draft.Origin != DraftOrigin.Ai)
        {
            return;
        }
        throw new DraftOutdatedException("Der AI-Entwurf ist unvollständig gespeichert und kann nicht freigegeben werden.");
    }

    private async Task EnsureAiInputAsync(
        IUnitOfWork unitOfWork,
        Guid receivableCaseId,
        Guid sourceMessageId,
        TorroLix.Domain.Ai.AiProviderType providerType,
        string modelId,
        string expectedFingerprint,
        CancellationToken cancellationToken)
    {
        // The fingerprint is recomputed from current data, with today's local date among the
        // inputs. The same draft can therefore pass on one day and fail on a later one.
        var current = await AiDraftInput.CurrentFingerprintAsync(
            unitOfWork,
            receivableCaseId,
            sourceMessageId,
            providerType,
            modelId,
            _clock.GetLocalToday(),
            cancellationToken).ConfigureAwait(false);
        // An ordinal comparison means any difference at all in the recomputed fingerprint rejects
        // the draft.
        if (!string.Equals(current, expectedFingerprint, StringComparison.Ordinal))
        {
            throw new DraftOutdatedException(
                "Der AI-Entwurf beruht auf veralteten Angaben (Nachricht, Vorgang, Kundenname oder Datum haben sich geändert). " +
                "Es wurde nichts versendet; bitte einen neuen Entwurf erstellen.");
        }
    }

    private static async Task<CommunicationDraft> LoadDraftAsync(
        IUnitOfWork unitOfWork,
        Guid draftId,
        CancellationToken cancellationToken)
    {
        var draft = await unitOfWork.Drafts.GetByIdAsync(draftId, cancellationToken).ConfigureAwait(false);

        // A missing draft throws EntityNotFoundException, so callers never get null.
        return draft
            ?? throw new EntityNotFoundException("Der Entwurf wurde nicht gefunden.");
    }

    private async Task<CaseContext> LoadCaseAsync(
        IUnitOfWork unitOfWork,
        Guid receivableCaseId,
        CancellationToken cancellationToken)
    {
        // Loads case, invoice and customer in a chain. A missing link throws
        // EntityNotFoundException with a message naming it, and nothing later runs.
        var @case = await unitOfWork.Receivables.GetByIdAsync(receivableCaseId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Der Forderungsvorgang wurde nicht gefunden.");

        var invoice = await unitOfWork.Invoices.GetByIdAsync(@case.InvoiceId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Die Rechnung zum Vorgang wurde nicht gefunden.");

        var customer = await unitOfWork.Customers.GetByIdAsync(invoice.CustomerId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Der Kunde zum Vorgang wurde nicht gefunden.");
        // Today's local date feeds the workflow evaluation, so the proposal and the block decision
        // can change with the date even if the data does not.
        var today = _clock.GetLocalToday();
        var facts = ReceivableWorkflowFacts.From(invoice, @case);

        // Version, facts and proposal are all derived from the entities loaded in this one unit of
        // work, so every check in a method sees the same data.
        return new CaseContext(
            @case,
            invoice,
            customer,
            ReceivableCaseVersion.Of(invoice, @case),
            facts,
            ReceivableWorkflow.Evaluate(facts, today, _settings));
    }

    /// <summary>
    /// Bundles the loaded entities and the values derived from them, so the Ensure helpers can
    /// share one load.
    /// </summary>
    private sealed record CaseContext(
        ReceivableCase Case,
        Invoice Invoice,
        Customer Customer,
        ReceivableCaseVersion Version,
        ReceivableWorkflowFacts Facts,
        ActionProposal Proposal);

    /// <summary>
    /// Carries the committed message id from phase one to phase three, together with the content to
    /// send, so phase two needs no database access.
    /// </summary>
    private sealed record SendAttempt(Guid MessageId, OutboundEmailMessage Message);

    /// <summary>
    /// Phase 1: Prüfen, Entwurf als versendet festschreiben, Nachricht erfassen.
    /// </summary>
    private async Task<(SendAttempt Attempt, MailboxConnection Connection)> StartSendAsync(
        Guid draftId,
        CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();

        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The draft is loaded inside the write transaction, so the checks and the submit below
        // work on the same row that gets saved.
        var draft = await LoadDraftAsync(unitOfWork, draftId, cancellationToken).ConfigureAwait(false);

        // A draft that is not Approved goes through Submit right away, before any case is loaded;
        // the rules for that status lie in CommunicationDraft.Submit.
        if (draft.Status != DraftStatus.Approved)
        {
            draft.Submit(_clock.UtcNow);
        }

        var context = await LoadCaseAsync(unitOfWork, draft.ReceivableCaseId, cancellationToken).ConfigureAwait(false);

        // ApprovedCaseVersion is the fingerprint stored by ApproveAsync. Any change to case or
        // invoice since approval makes the strings differ, and the send stops with
        // DraftOutdatedException.
        if (!string.Equals(context.Version.Fingerprint, draft.ApprovedCaseVersion, StringComparison.Ordinal))
        {
            throw new DraftOutdatedException();
        }

        // The checks from ApproveAsync run again because time may have passed between approval and
        // sending.
        EnsureRecipient(draft, context);
        EnsureAllowed(draft.Kind, context);
        await EnsureSourceMessageAsync(unitOfWork, draft.SourceMessageId, draft.ReceivableCaseId, cancellationToken).ConfigureAwait(false);
        await EnsureAiInputAsync(unitOfWork, draft, cancellationToken).ConfigureAwait(false);

        var senderConfiguration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new MailboxNotConfiguredException();
        var now = _clock.UtcNow;
        // A version 7 GUID embeds the given timestamp. Printed in N format, it gives 32 hex
        // digits, followed by .torrolix and the sender's domain.
        var internetMessageId = $"{Guid.CreateVersion7(now):N}.torrolix@{EmailAddresses.DomainOf(senderConfiguration.EmailAddress)}";

        var message = CommunicationMessage.CreateOutbound(
            draft.Id,
            draft.ReceivableCaseId,
            senderConfiguration.Source,
            senderConfiguration.EmailAddress,
            draft.Recipient,
            draft.Subject,
            draft.Body,
            internetMessageId,
            now);

        // Submitting the draft, adding the message and adding the audit entry are saved by one
        // SaveChanges; this commit is the point after which the draft is treated as sent.
        draft.Submit(now);
        unitOfWork.Communications.Add(message);
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            AuditActionType.MailSendStarted,
            MessageEntityType,
            message.Id.ToString(),
            "Versand gestartet.",
            ActorType.User,
            now));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The outgoing message is built only after the save succeeds. A failed commit therefore
        // never leads to a mail server call.
        var attempt = new SendAttempt(message.Id, new OutboundEmailMessage
        {
            From = senderConfiguration.EmailAddress,
            To = draft.Recipient,
            Subject = draft.Subject,
            PlainTextBody = draft.Body,
            InternetMessageId = internetMessageId
        });
        var connection = MailboxConnection.From(senderConfiguration);

        return (attempt, connection);
    }

    /// <summary>
    /// Phase 3: Hält das Versandergebnis fest; bei fehlgeschlagenem Versand geht der Entwurf zurück in Bearbeitung.
    /// </summary>
    private async Task<OutboundSendResult> RecordResultAsync(Guid messageId, EmailSendResult result)
    {
        // Cancellation is ignored so that a result the server has already produced is still
        // written, even if the caller has given up.
        var cancellationToken = CancellationToken.None;

        // Only an explicit NotSent counts as failed. Unknown and any other outcome become
        // DeliveryUnknown, so a resend is never offered when the mail may have gone out.
        var status = result.Outcome switch
        {
            EmailSendOutcome.Sent => OutboundDeliveryStatus.Sent,
            EmailSendOutcome.NotSent => OutboundDeliveryStatus.Failed,
            _ => OutboundDeliveryStatus.DeliveryUnknown
        };

        // A failure reason exists only for Failed; Sent and DeliveryUnknown carry null.
        var failure = status == OutboundDeliveryStatus.Failed ? FailureOf(result.Status) : (OutboundFailureReason?)null;

        try
        {
            // Everything from creating the unit of work through SaveChanges is inside the try, so
            // any storage error ends in the catch below.
            await using var unitOfWork = _unitOfWorkFactory.Create();

            await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

            var now = _clock.UtcNow;
            var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false)
                ?? throw new EntityNotFoundException("Der Versandversuch wurde nicht gefunden.");
            // The case may be null here; the null-conditional calls below then skip the case
            // update but still mark the message.
            var @case = await unitOfWork.Receivables.GetByIdAsync(message.ReceivableCaseId!.Value, cancellationToken).ConfigureAwait(false);

            AuditActionType action;

            switch (status)
            {
                case OutboundDeliveryStatus.Sent:
                    message.MarkSent(now);
                    @case?.RecordOutgoingCommunication(message.Subject, protectsOpenCase: false, clearMatching: false, ActorType.User, now);
                    action = AuditActionType.MailSent;
                    break;

                case OutboundDeliveryStatus.Failed:
                    message.MarkFailed(failure!.Value, now);
                    // The draft is returned to editing only if it still exists and is still
                    // Submitted; in any other status it is left as it is.
                    if (message.DraftId is { } draftId
                        && await unitOfWork.Drafts.GetByIdAsync(draftId, cancellationToken).ConfigureAwait(false) is { Status: DraftStatus.Submitted } draft)
                    {
                        draft.ReturnToDraft(now);
                    }
                    action = AuditActionType.MailSendFailed;
                    break;

                default:
                    message.MarkDeliveryUnknown(now);
                    @case?.RecordOutgoingCommunication(message.Subject, protectsOpenCase: true, clearMatching: false, ActorType.User, now);
                    action = AuditActionType.MailDeliveryUnknown;
                    break;
            }

            unitOfWork.AuditLog.Add(AuditEntry.Create(
                action,
                MessageEntityType,
                message.Id.ToString(),
                status switch
                {
                    OutboundDeliveryStatus.Sent => "E-Mail versendet.",
                    OutboundDeliveryStatus.Failed => $"Versand fehlgeschlagen ({failure}).",
                    _ => "Versandstatus unklar – keine automatische Wiederholung."
                },
                ActorType.User,
                now));

            await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // ResultRecorded tells the caller whether the status in this result is also stored.
            return new OutboundSendResult(messageId, status, failure, ResultRecorded: true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Das Versandergebnis ({Status}) konnte nicht gespeichert werden.", status);

            // The returned status still reflects the server's answer even though it was not saved.
            // The message stays as phase one stored it, and RecoverInterruptedSendsAsync can later
            // mark it unknown once it is older than StaleSendingAfter.
            return new OutboundSendResult(messageId, status, failure, ResultRecorded: false);
        }
    }
}

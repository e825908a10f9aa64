using System.Globalization;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Ai;

// The confirmation workflow for AI proposals.
//
// Nothing here talks to a provider again and nothing here analyses a message: the proposal is
// read from the stored communication.CommunicationMessage + ai.AiAnalysis pair. A decision only
// RECORDS what the user did (ai.AiReviewDecision) and — for the two case-changing proposals, and
// only after user confirmation — performs the existing, audited case action:
//
//   PaymentPromise → ReceivableCaseService.RecordPaymentPromiseAsync (the date is the user's
//                    confirmed value, prefilled from the AI suggestion, never silently trusted)
//   Dispute        → ReceivableCaseService.RecordDisputeAsync (reason = the user's confirmed text)
//
// Informational proposals (OutOfOffice, Unsubscribe, FollowUpLater, UnclearReview) are only
// acknowledged: no case action, no invoice change, nothing sent or changed outside TorroLix.
//
// WHY AiReviewOutdatedException: a proposal quotes the evidence it was shown — the message, the
// mapping and the case state. When any of that changed after the analysis ("outdated suggestion")
// the action is refused WITHOUT any change; the user re-analyses.
public sealed class AiReviewService
{
    // The point of an explicit confirmation is a real payment promise, so its own note is used.
    private const string PromiseNote = "Aus Kundennachricht übernommen (AI-Vorschlag vom Benutzer geprüft).";
    /// <summary>
    /// Audit entries for review decisions are keyed by the message, not the analysis or case, so
    /// the whole review history of one message reads as one trail.
    /// </summary>
    private const string MessageEntityType = nameof(CommunicationMessage);

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly ReceivableCaseService _cases;
    private readonly AiProviderResolver _providers;
    private readonly IClock _clock;
    private readonly ILogger<AiReviewService> _logger;

    public AiReviewService(
        IUnitOfWorkFactory unitOfWorkFactory,
        ReceivableCaseService cases,
        AiProviderResolver providers,
        IClock clock,
        ILogger<AiReviewService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(cases);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _unitOfWorkFactory = unitOfWorkFactory;
        _cases = cases;
        _providers = providers;
        _clock = clock;
        _logger = logger;
    }

    // ------------------------------------------------------------------------------------------
    // Read: the effective proposal for a message
    // ------------------------------------------------------------------------------------------

    public async Task<AiReviewProposal?> GetAsync(Guid messageId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();

        var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false);
        var analysis = await unitOfWork.AiAnalyses.GetLatestAsync(messageId, cancellationToken).ConfigureAwait(false);
        if (message is null || analysis is null)
        {
            return null;
        }

        var decision = await unitOfWork.AiReviewDecisions.GetByAnalysisAsync(analysis.Id, cancellationToken).ConfigureAwait(false);
        var configuration = await unitOfWork.AiConfiguration.GetAsync(cancellationToken).ConfigureAwait(false);
        // Currency is judged against today's local date, so a proposal shown as Pending can turn
        // Superseded on a later day without any data change.
        var current = await AiAnalysisCurrency.IsCurrentAsync(
            unitOfWork, message, analysis, configuration, _providers, _clock.GetLocalToday(), cancellationToken).ConfigureAwait(false);

        var facts = await LoadCaseFactsAsync(unitOfWork, message.ReceivableCaseId, cancellationToken).ConfigureAwait(false);
        var proposedAction = AiReviewPolicy.ProposedActionFor(analysis);

        // A stored decision always wins over currency: an accepted proposal stays Accepted even
        // after the message or case has moved on, and only undecided proposals can read as
        // Superseded.
        var status = decision switch
        {
            { Decision: AiReviewDecisionType.Accepted } => AiReviewStatus.Accepted,
            { Decision: AiReviewDecisionType.Rejected } => AiReviewStatus.Rejected,
            { Decision: AiReviewDecisionType.Acknowledged } => AiReviewStatus.Acknowledged,
            _ when !current => AiReviewStatus.Superseded,
            _ => AiReviewStatus.Pending
        };

        // Why the accept is prevented, in user language — shown as an info, never as an error
        // (the checks are repeated at action time).
        string? blockedReason = null;
        // Blocked reasons are only computed for pending case-changing proposals; informational
        // ones never need a case, and decided or superseded ones cannot be accepted anyway.
        if (status == AiReviewStatus.Pending && AiReviewPolicy.ChangesCase(proposedAction))
        {
            // Arm order matters: a missing case comes first, paid or closed beats disputed, and
            // the dispute-specific text must precede the general disputed arm or it would never
            // match.
            blockedReason = facts switch
            {
                null => "Die Nachricht ist keinem Vorgang zugeordnet – bitte zuerst zuordnen.",
                { IsPaid: true } or { Status: ReceivableStatus.Closed }
                    => "Die Rechnung ist bezahlt bzw. der Vorgang abgeschlossen – keine Übernahme möglich.",
                { Status: ReceivableStatus.Disputed } when proposedAction == AiReviewAction.ProposeDispute
                    => "Für den Vorgang ist bereits ein Streitfall erfasst.",
                { Status: ReceivableStatus.Disputed }
                    => "Während eines Streitfalls kann kein Zahlungsversprechen erfasst werden.",
                _ => null
            };
        }

        return new AiReviewProposal(
            CommunicationMessageId: message.Id,
            AiAnalysisId: analysis.Id,
            ReceivableCaseId: message.ReceivableCaseId,
            Intent: analysis.Intent,
            Confidence: analysis.Confidence,
            ReasonShort: analysis.ReasonShort,
            ProposedAction: proposedAction,
            PaymentPromiseDate: analysis.PaymentPromiseDate,
            InvoiceReference: analysis.InvoiceReference,
            RequiresHumanReview: analysis.RequiresHumanReview,
            AnalysisFingerprint: analysis.InputFingerprint,
            Status: status,
            Decision: decision is null
                ? null
                : new AiReviewDecisionView(decision.Decision, decision.AppliedAction, decision.ConfirmedPaymentDate, decision.CreatedAtUtc),
            Case: facts,
            BlockReason: blockedReason,
            IsAnalysisCurrent: current);
    }

    // ------------------------------------------------------------------------------------------
    // Decisions
    // ------------------------------------------------------------------------------------------

    // "The system offers to set the payment promise": the date is the user's confirmed
    // value (prefilled from the AI suggestion in the UI), recorded through the ordinary audited
    // case action, plus the confirmation decision and its audit entry.
    public Task AcceptPaymentPromiseAsync(
        Guid messageId,
        Guid analysisId,
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        DateOnly confirmedPaymentDate,
        CancellationToken cancellationToken) =>
        _cases.RecordPaymentPromiseAsync(
            receivableCaseId,
            expectedVersion,
            confirmedPaymentDate,
            PromiseNote,
            async (unitOfWork, nowUtc, token) =>
            {
                // Runs inside the case service's own unit of work, so a thrown outdated or
                // already-decided exception cancels the promise too and nothing is saved.
                var (_, analysis) = await LoadForDecisionAsync(
                    unitOfWork, messageId, analysisId, receivableCaseId, AiReviewAction.ProposePaymentPromise, nowUtc, token).ConfigureAwait(false);

                // The decision stores the user's confirmed date, not the AI date; both appear in
                // the audit text so a difference between them stays visible.
                unitOfWork.AiReviewDecisions.Add(AiReviewDecision.Accept(
                    analysis,
                    receivableCaseId,
                    AiReviewAction.ProposePaymentPromise,
                    AiAppliedAction.PaymentPromiseRecorded,
                    confirmedPaymentDate,
                    nowUtc));

                // The AI may have proposed a promise without a date; the audit then says "kein
                // Datum" rather than failing.
                var analysedDate = analysis.PaymentPromiseDate is { } d ? Format(d) : "kein Datum";
                Audit(
                    unitOfWork,
                    AuditActionType.AiReviewAccepted,
                    messageId,
                    nowUtc,
                    $"AI-Vorschlag übernommen ({Reference(analysis, AiReviewAction.ProposePaymentPromise)} → {AiAppliedAction.PaymentPromiseRecorded}): " +
                    $"Zahlungsversprechen bis {Format(confirmedPaymentDate)} (vom Benutzer bestätigt; AI-Datum: {analysedDate}).");
            },
            cancellationToken);

    // "Classifies it as a dispute": reason = the user's confirmed (editable) text.
    public Task AcceptDisputeAsync(
        Guid messageId,
        Guid analysisId,
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        string confirmedDescription,
        CancellationToken cancellationToken) =>
        _cases.RecordDisputeAsync(
            receivableCaseId,
            expectedVersion,
            confirmedDescription,
            reviewDate: null,
            async (unitOfWork, nowUtc, token) =>
            {
                // Same guard as for the promise, but with the dispute action, so a client cannot
                // record a dispute against a payment-promise proposal.
                var (_, analysis) = await LoadForDecisionAsync(
                    unitOfWork, messageId, analysisId, receivableCaseId, AiReviewAction.ProposeDispute, nowUtc, token).ConfigureAwait(false);

                // Disputes carry no confirmed date, hence null here; the confirmed reason text is
                // held by the dispute action itself.
                unitOfWork.AiReviewDecisions.Add(AiReviewDecision.Accept(
                    analysis,
                    receivableCaseId,
                    AiReviewAction.ProposeDispute,
                    AiAppliedAction.DisputeRecorded,
                    null,
                    nowUtc));

                Audit(
                    unitOfWork,
                    AuditActionType.AiReviewAccepted,
                    messageId,
                    nowUtc,
                    $"AI-Vorschlag übernommen ({Reference(analysis, AiReviewAction.ProposeDispute)} → {AiAppliedAction.DisputeRecorded}): " +
                    $"Streitfall mit vom Benutzer bestätigter Begründung.");
            },
            cancellationToken);

    // Informational proposals ("the AI result is recorded as a note") — no case action;
    // nothing visible to the customer and no intervention state changes.
    public Task AcknowledgeAsync(Guid messageId, Guid analysisId, CancellationToken cancellationToken) =>
        DecideWithoutCaseActionAsync(messageId, analysisId, accept: true, cancellationToken);

    public Task RejectAsync(Guid messageId, Guid analysisId, CancellationToken cancellationToken) =>
        DecideWithoutCaseActionAsync(messageId, analysisId, accept: false, cancellationToken);

    private async Task DecideWithoutCaseActionAsync(
        Guid messageId, Guid analysisId, bool accept, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // The write transaction is opened before the guards read, so the no-prior-decision check
        // and the insert share one transaction.
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var nowUtc = _clock.UtcNow;
        // No expected case or action: informational proposals may belong to an unassigned message,
        // and rejection is allowed for any proposal type.
        var (message, analysis) = await LoadForDecisionAsync(
            unitOfWork, messageId, analysisId, expectedCaseId: null, expectedAction: null, nowUtc, cancellationToken).ConfigureAwait(false);

        var proposed = AiReviewPolicy.ProposedActionFor(analysis);
        // Only acknowledging is refused for case-changing proposals; rejecting one is allowed here
        // because rejection changes no case.
        if (accept && AiReviewPolicy.ChangesCase(proposed))
        {
            // Defense in depth: the stored proposal (not a client claim) decides whether a case
            // action happens. Those go through AcceptPaymentPromiseAsync/AcceptDisputeAsync instead.
            throw new DomainRuleViolationException(
                "Dieser Vorschlag kann nur über die zugehörige Vorgangsaktion übernommen oder abgelehnt werden.");
        }

        unitOfWork.AiReviewDecisions.Add(accept
            ? AiReviewDecision.Acknowledge(analysis, message.ReceivableCaseId, proposed, nowUtc)
            : AiReviewDecision.Reject(analysis, message.ReceivableCaseId, proposed, nowUtc));

        Audit(
            unitOfWork,
            accept ? AuditActionType.AiReviewAcknowledged : AuditActionType.AiReviewRejected,
            messageId,
            nowUtc,
            accept
                ? $"AI-Hinweis geprüft ({Reference(analysis, proposed)}); keine Vorgangsaktion, nichts bestätigt."
                : $"AI-Analyse als nicht zutreffend abgelehnt ({Reference(analysis, proposed)}); keine Vorgangsaktion.");

        // Decision and audit entry are saved together in one call, so a decision never exists
        // without its audit line.
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "AI-Prüfentscheidung gespeichert ({Decision}, {Action}).",
            accept ? AiReviewDecisionType.Acknowledged : AiReviewDecisionType.Rejected,
            proposed);
    }

    // ------------------------------------------------------------------------------------------
    // Shared guards
    // ------------------------------------------------------------------------------------------

    // The action only counts when the quoted analysis is still the latest basis, not yet decided,
    // still the message's current assignment and still a current result. Everything else means
    // "Vorschlag veraltet" and nothing has been changed.
    private async Task<(CommunicationMessage Message, AiAnalysis Analysis)> LoadForDecisionAsync(
        IUnitOfWork unitOfWork,
        Guid messageId,
        Guid analysisId,
        Guid? expectedCaseId,
        AiReviewAction? expectedAction,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Die Nachricht wurde nicht gefunden.");

        var analysis = await unitOfWork.AiAnalyses.GetLatestAsync(messageId, cancellationToken).ConfigureAwait(false);
        // Only the latest analysis may be decided; quoting an older id, or a message whose
        // analyses are gone, counts as outdated.
        if (analysis is null || analysis.Id != analysisId)
        {
            throw new AiReviewOutdatedException(
                "Zu dieser Nachricht liegt eine neuere AI-Analyse vor. Es wurde nichts geändert; bitte die aktuelle Analyse prüfen.");
        }

        // Checked before the direction and currency checks, so a repeated click reports "already
        // decided" rather than "outdated".
        var existing = await unitOfWork.AiReviewDecisions.GetByAnalysisAsync(analysisId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            throw new AiReviewAlreadyDecidedException();
        }

        if (message.Direction != CommunicationDirection.Inbound)
        {
            throw new AiReviewOutdatedException("AI-Vorschläge gelten nur für eingehende Nachrichten.");
        }

        // Only the case-action paths pass a case id; the message's current assignment must still
        // equal the case being changed.
        if (expectedCaseId is { } caseId && message.ReceivableCaseId != caseId)
        {
            // The message's mapping changed after the analysis.
            throw new AiReviewOutdatedException(
                "Die Nachricht ist nicht mehr diesem Vorgang zugeordnet. Es wurde nichts geändert; bitte neu analysieren.");
        }

        var configuration = await unitOfWork.AiConfiguration.GetAsync(cancellationToken).ConfigureAwait(false);
        // Uses the local date of the transaction's own timestamp, not a fresh clock read, so the
        // check and the recorded times agree.
        var current = await AiAnalysisCurrency.IsCurrentAsync(
            unitOfWork, message, analysis, configuration, _providers, _clock.ToLocalDate(nowUtc), cancellationToken).ConfigureAwait(false);
        if (!current)
        {
            throw new AiReviewOutdatedException(
                "Die AI-Analyse ist veraltet (Nachricht, Zuordnung, Vorgang, Datum oder AI-Anbieter haben sich geändert). Es wurde nichts geändert; bitte neu analysieren.");
        }

        // Checked last: a stale analysis reports outdated even when the action would also
        // mismatch.
        if (expectedAction is { } action && AiReviewPolicy.ProposedActionFor(analysis) != action)
        {
            throw new DomainRuleViolationException(
                "Die gewählte Aktion passt nicht zum AI-Vorschlag dieser Nachricht. Es wurde nichts geändert.");
        }

        return (message, analysis);
    }

    private static async Task<AiReviewCaseFacts?> LoadCaseFactsAsync(
        IUnitOfWork unitOfWork, Guid? receivableCaseId, CancellationToken cancellationToken)
    {
        // Unassigned messages, a missing case or a missing invoice all give null facts, which the
        // blocked-reason check treats as "not assigned".
        if (receivableCaseId is not { } id)
        {
            return null;
        }

        var receivableCase = await unitOfWork.Receivables.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (receivableCase is null)
        {
            return null;
        }

        var invoice = await unitOfWork.Invoices.GetByIdAsync(receivableCase.InvoiceId, cancellationToken).ConfigureAwait(false);
        if (invoice is null)
        {
            return null;
        }

        // The version is built from invoice and case together, so a change to either one makes a
        // client's expected version stale.
        return new AiReviewCaseFacts(
            receivableCase.Id,
            ReceivableCaseVersion.Of(invoice, receivableCase),
            invoice.InvoiceNumber,
            invoice.OpenAmount.Amount,
            invoice.Currency.Value,
            receivableCase.Status,
            receivableCase.PausedUntil,
            invoice.IsPaid);
    }

    // German day format for audit text ("17.12.2026").
    private static string Format(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    // Stable reference to the exact analysis + proposal being decided (audit trail).
    private static string Reference(AiAnalysis analysis, AiReviewAction proposed) =>
        $"Analyse {analysis.Id}, Absicht {analysis.Intent}, Vorschlag {proposed}";

    private static void Audit(IUnitOfWork unitOfWork, AuditActionType action, Guid messageId, DateTimeOffset nowUtc, string summary) =>
        unitOfWork.AuditLog.Add(AuditEntry.Create(action, MessageEntityType, messageId.ToString(), summary, ActorType.User, nowUtc));
}

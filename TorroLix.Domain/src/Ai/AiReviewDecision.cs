/*
 * Records a user's decision on the action an AI analysis proposed. Accept, Acknowledge and Reject
 * are the only entry points, and each ends in the private Create. Create takes the analysis and
 * message ids from the analysis, passes them through Guard.RequiredId, and always sets the actor
 * to User. Acknowledge refuses payment-promise and dispute proposals, so those two can only be
 * accepted or rejected. Reject takes any defined proposal.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Ai;

public sealed class AiReviewDecision
{
    private AiReviewDecision() { }

    public Guid Id { get; private set; }
    public Guid AiAnalysisId { get; private set; }
    public Guid CommunicationMessageId { get; private set; }
    public Guid? ReceivableCaseId { get; private set; }
    public AiReviewDecisionType Decision { get; private set; }
    public AiReviewAction ProposedAction { get; private set; }
    public AiAppliedAction AppliedAction { get; private set; }
    public DateOnly? ConfirmedPaymentDate { get; private set; }
    public ActorType ActorType { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }

    /// <summary>
    /// Bestätigt einen Vorschlag statt ihn nur zur Kenntnis zu nehmen.
    /// Gilt nur für Zahlungszusagen und Einwände, deren zugehörige Domänenaktion
    /// auf einem Vorgang ausgelöst wurde.
    /// </summary>
    public static AiReviewDecision Accept(
        AiAnalysis analysis,
        Guid? receivableCaseId,
        AiReviewAction proposedAction,
        AiAppliedAction appliedAction,
        DateOnly? confirmedPaymentDate,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // Example: ProposePaymentPromise with PaymentPromiseRecorded, a confirmed date and a case
        // id passes. The same call without a case id fails.
        var paymentPromiseValid = proposedAction == AiReviewAction.ProposePaymentPromise
            && appliedAction == AiAppliedAction.PaymentPromiseRecorded
            && confirmedPaymentDate is not null
            && receivableCaseId is not null;
        // A dispute must carry no payment date. ProposeDispute with DisputeRecorded and a date set
        // throws.
        var disputeValid = proposedAction == AiReviewAction.ProposeDispute
            && appliedAction == AiAppliedAction.DisputeRecorded
            && confirmedPaymentDate is null
            && receivableCaseId is not null;
        // Any other pairing throws, such as ProposeReply with None. The equality tests already
        // exclude undefined proposal values.
        if (!paymentPromiseValid && !disputeValid)
            throw new DomainRuleViolationException(
                "Die übernommene Aktion passt nicht zum AI-Vorschlag.");

        return Create(analysis, receivableCaseId, AiReviewDecisionType.Accepted,
            proposedAction, appliedAction, confirmedPaymentDate, nowUtc);
    }

    /// <summary>
    /// Nimmt einen Vorschlag nur zur Kenntnis.
    /// </summary>
    public static AiReviewDecision Acknowledge(
        AiAnalysis analysis,
        Guid? receivableCaseId,
        AiReviewAction proposedAction,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // IsDefined comes first, so an undefined proposal throws with the same message as the two
        // excluded ones.
        if (!Enum.IsDefined(proposedAction)
            || proposedAction is AiReviewAction.ProposePaymentPromise
                or AiReviewAction.ProposeDispute)
            throw new DomainRuleViolationException(
                "Dieser Vorschlag kann nur über die zugehörige Vorgangsaktion übernommen oder abgelehnt werden.");

        return Create(analysis, receivableCaseId, AiReviewDecisionType.Acknowledged,
            proposedAction, AiAppliedAction.None, confirmedPaymentDate: null, nowUtc);
    }

    /// <summary>
    /// Verwirft einen Vorschlag dauerhaft.
    /// </summary>
    public static AiReviewDecision Reject(
        AiAnalysis analysis,
        Guid? receivableCaseId,
        AiReviewAction proposedAction,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // Unlike Acknowledge, every defined proposal is allowed, including payment promises and
        // disputes.
        if (!Enum.IsDefined(proposedAction))
            throw new DomainRuleViolationException("Unbekannte Prüfaktion.");

        return Create(analysis, receivableCaseId, AiReviewDecisionType.Rejected,
            proposedAction, AiAppliedAction.None, confirmedPaymentDate: null, nowUtc);
    }

    private static AiReviewDecision Create(
        AiAnalysis analysis,
        Guid? receivableCaseId,
        AiReviewDecisionType decision,
        AiReviewAction proposedAction,
        AiAppliedAction appliedAction,
        DateOnly? confirmedPaymentDate,
        DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        return new AiReviewDecision
        {
            Id = Guard.NewId(nowUtc),
            AiAnalysisId = Guard.RequiredId(analysis.Id, "Die Analyse"),
            CommunicationMessageId = Guard.RequiredId(
                analysis.CommunicationMessageId, "Die Nachricht"),
            ReceivableCaseId = receivableCaseId is null
                ? null
                : Guard.RequiredId(receivableCaseId.Value, "Der Vorgang"),
            Decision = decision,
            ProposedAction = proposedAction,
            AppliedAction = appliedAction,
            ConfirmedPaymentDate = confirmedPaymentDate,
            ActorType = ActorType.User,
            CreatedAtUtc = nowUtc
        };
    }
}

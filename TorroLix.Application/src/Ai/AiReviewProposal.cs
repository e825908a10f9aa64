/*
 * Describes one AI analysis of a message as a reviewable proposal, bundling its intent, proposed
 * action, review status and any recorded decision.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// A pending proposal with any non-null BlockReason still cannot be decided, and IsAnalysisCurrent
/// plays no part in CanDecide.
/// </summary>
public sealed record AiReviewProposal(
    Guid CommunicationMessageId,
    Guid AiAnalysisId,
    Guid? ReceivableCaseId,
    CommunicationIntent Intent,
    decimal Confidence,
    string? ReasonShort,
    AiReviewAction ProposedAction,
    DateOnly? PaymentPromiseDate,
    string? InvoiceReference,
    bool RequiresHumanReview,
    string? AnalysisFingerprint,
    AiReviewStatus Status,
    AiReviewDecisionView? Decision,
    AiReviewCaseFacts? Case,
    string? BlockReason,
    bool IsAnalysisCurrent)
{
    /// <summary>
    /// Whether an operator decision can be applied right now.
    /// </summary>
    public bool CanDecide => Status == AiReviewStatus.Pending && BlockReason is null;
}

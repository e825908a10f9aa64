using TorroLix.Application.Receivables;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Receivables;
namespace TorroLix.Application.Ai;

/// <summary>
/// Kleine, statische Regeln rund um ein <see cref="AiAnalysis"/>: welche Aktion
/// wird vorgeschlagen und ob sie den Vorgang ändert.
/// </summary>
public static class AiReviewPolicy {
    /// <summary>
    /// AlreadyPaid maps to ProposePaymentVerification, but only ProposePaymentPromise and ProposeDispute
    /// count as case changes in ChangesCase. Intents not listed, including values added later, fall
    /// back to ReviewOnly.
    /// </summary>
    public static AiReviewAction ProposedActionFor(CommunicationIntent intent) => intent switch {
        CommunicationIntent.PaymentPromised => AiReviewAction.ProposePaymentPromise,
        CommunicationIntent.InvoiceDispute => AiReviewAction.ProposeDispute,
        CommunicationIntent.GeneralQuestion => AiReviewAction.ProposeReply,
        CommunicationIntent.PartialPaymentRequested => AiReviewAction.ProposeReply,
        CommunicationIntent.AlreadyPaid => AiReviewAction.ProposePaymentVerification,
        _ => AiReviewAction.ReviewOnly,
    };

    /// <inheritdoc cref="ProposedActionFor(CommunicationIntent)"/>
    public static AiReviewAction ProposedActionFor(AiAnalysis analysis) {
        // Failed or incomplete analyses never propose an action, whatever intent they carry.
        ArgumentNullException.ThrowIfNull(analysis);
        return analysis.Outcome != AiAnalysisOutcome.Valid
            ? AiReviewAction.ReviewOnly
            : ProposedActionFor(analysis.Intent);
    }

    /// <summary>Ob <paramref name="action"/> den Zustand des Vorgangs ändert
    /// (nicht bloß einen Entwurf anlegt) – dann ist eine Versionsprüfung nötig.</summary>
    public static bool ChangesCase(AiReviewAction action)
        => action is AiReviewAction.ProposePaymentPromise or AiReviewAction.ProposeDispute;
}

/// <summary>Die bereits getroffene Entscheidung zu einer
/// <see cref="AiAnalysis"/>.</summary>
public sealed record AiReviewDecisionView(
    AiReviewDecisionType Decision,
    AiAppliedAction AppliedAction,
    DateOnly? ConfirmedPaymentDate,
    DateTimeOffset DecidedAtUtc);

/// <summary>Die entscheidungsrelevanten Fakten eines Vorgangs.</summary>
public sealed record AiReviewCaseFacts(
    Guid ReceivableCaseId,
    ReceivableCaseVersion Version,
    string InvoiceNumber,
    decimal OpenAmount,
    string Currency,
    ReceivableStatus Status,
    DateOnly? PausedUntil,
    bool IsPaid);

/*
 * Holds a mail correlation's outcome, reason, candidate count and optional case id.
 */
namespace TorroLix.Domain.Communications;

public sealed record MailCorrelationResult(
    MailCorrelationOutcome Outcome,
    MailCorrelationReason Reason,
    int CandidateCount,
    Guid? ReceivableCaseId);

namespace TorroLix.Application.Email;

/// <summary>
/// Result of a send attempt.
/// </summary>
public sealed record EmailSendResult(EmailSendOutcome Outcome, EmailOperationStatus Status);

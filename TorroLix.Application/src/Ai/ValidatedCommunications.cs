using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// Records passed to and from AI drafting: the input message and the draft outcome.
/// </summary>
public sealed record AiDraftResult(AiRunStatus Status, AiCallStatus? ProviderStatus, AiReplyDraft? Draft, string Message);
public sealed record AiMessageInput(Guid MessageId, string Subject, string Body);

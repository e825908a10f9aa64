using TorroLix.Application.Receivables;
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// An AI-produced reply DRAFT that is NOT (yet) a timeline event - it exists only in the out
/// box awaiting a human decision.
///
/// <see cref="BasedOnVersion"/> is the concurrency anchor: the draft was grounded in the case
/// as it was at that <see cref="ReceivableCaseVersion"/>, and <see cref="IEmailDraftService"/>
/// rejects it with a conflict if the case has since moved on. Gmail-Like UI means the user may
/// be in the middle of typing when something acts on the case.
/// </summary>
public sealed record AiReplyDraft(
    Guid DraftId,
    Guid ReceivableCaseId,
    string Subject,
    string Body,
    ReceivableCaseVersion BasedOnVersion,
    AiProviderType ProviderType);

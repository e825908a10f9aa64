using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

/// <summary>Yeniden-sync kararı için aday mesaj bilgisi.</summary>
public sealed record ResyncCandidate(
    string InternetMessageId,
    DateTimeOffset ReceivedAtUtc,
    string Sender,
    string Subject,
    string Body,
    MessageContentStatus ContentStatus,
    int AttachmentCount);

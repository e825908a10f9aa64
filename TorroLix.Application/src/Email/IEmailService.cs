/*
 * Mail transport contract: the service tests connections, sends messages and opens an inbox, and
 * an inbox session lists and fetches messages by UID.
 */
namespace TorroLix.Application.Email;

public interface IEmailService
{
    Task<MailboxConnectionTestResult> TestConnectionAsync(
        MailboxConnection connection,
        CancellationToken cancellationToken);

    Task<InboxOpenResult> OpenInboxAsync(
        MailboxConnection connection,
        CancellationToken cancellationToken);

    Task<EmailSendResult> SendAsync(
        MailboxConnection connection,
        OutboundEmailMessage message,
        CancellationToken cancellationToken);
}

/// <summary>
/// The session is IAsyncDisposable and should be disposed, for example with await using, once
/// fetching is finished.
/// </summary>
public interface IInboxSession : IAsyncDisposable
{
    /// <summary>
    /// A UID remembered from an earlier session can only be compared with a new one while
    /// UidValidity is unchanged.
    /// </summary>
    uint UidValidity { get; }

    Task<IReadOnlyList<uint>> GetUidsAfterAsync(uint afterUid, CancellationToken cancellationToken);

    /// <summary>
    /// Takes an explicit list of UIDs, such as the list returned by GetUidsAfterAsync, so messages
    /// can be fetched in batches.
    /// </summary>
    Task<IReadOnlyList<InboundEmailMessage>> FetchAsync(
        IReadOnlyList<uint> uids,
        CancellationToken cancellationToken);
}

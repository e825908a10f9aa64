/*
 * Holds the keyless mailbox configuration and the sync states for each source and folder, with one
 * overloaded Add for both types.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

public interface IMailboxRepository
{
    Task<MailboxConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken);

    void Add(MailboxConfiguration configuration);

    /// <summary>
    /// The lookup needs both the source key and the folder, and the result may be null.
    /// </summary>
    Task<MailboxSyncState?> GetSyncStateAsync(string sourceKey, string folder, CancellationToken cancellationToken);

    void Add(MailboxSyncState state);
}

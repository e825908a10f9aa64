/*
 * Reads and stages the mailbox configuration and the per-source, per-folder sync state on the
 * injected context.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Communications;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfMailboxRepository(TorroLixDbContext context) : IMailboxRepository
{
    public Task<MailboxConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken)
    {
        // Several configurations may exist; ordering by CreatedAtUtc makes the oldest one win, and
        // null means none is stored yet.
        return context.MailboxConfigurations.OrderBy(c => c.CreatedAtUtc).FirstOrDefaultAsync(cancellationToken);
    }

    public void Add(MailboxConfiguration configuration)
    {
        context.MailboxConfigurations.Add(configuration);
    }

    public Task<MailboxSyncState?> GetSyncStateAsync(string sourceKey, string folder, CancellationToken cancellationToken)
    {
        // Each sourceKey and folder pair is expected to match at most one row;
        // SingleOrDefaultAsync throws on duplicates and returns null when the pair has no state
        // yet.
        return context.MailboxSyncStates.SingleOrDefaultAsync(
            s => s.SourceKey == sourceKey && s.Folder == folder,
            cancellationToken);
    }

    public void Add(MailboxSyncState state)
    {
        context.MailboxSyncStates.Add(state);
    }
}

/*
 * Creates a manual database backup and reads database facts, both asynchronously.
 */
namespace TorroLix.Application.Maintenance;

public interface IDatabaseMaintenance
{
    Task<DatabaseBackupInfo> CreateManualBackupAsync(CancellationToken cancellationToken);

    Task<DatabaseFacts> GetFactsAsync(CancellationToken cancellationToken);
}

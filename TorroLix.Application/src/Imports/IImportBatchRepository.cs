/*
 * Adds import batches, checks whether any batch exists for a profile id, and returns recent
 * batches.
 */
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports;

public interface IImportBatchRepository
{
    void Add(ImportBatch batch);

    Task<bool> ExistsForProfileAsync(Guid profileId, CancellationToken cancellationToken);

    Task<IReadOnlyList<ImportBatch>> GetRecentAsync(int count, CancellationToken cancellationToken);
}

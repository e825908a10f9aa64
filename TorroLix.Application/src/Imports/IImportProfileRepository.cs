/*
 * Adds and removes import profiles, and loads them either singly by id, which may be null, or all
 * at once.
 */
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports;

public interface IImportProfileRepository
{
    void Add(ImportProfile profile);

    void Remove(ImportProfile profile);

    Task<ImportProfile?> GetByIdAsync(Guid profileId, CancellationToken cancellationToken);

    Task<IReadOnlyList<ImportProfile>> GetAllAsync(CancellationToken cancellationToken);
}

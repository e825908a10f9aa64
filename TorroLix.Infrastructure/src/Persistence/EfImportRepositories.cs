/*
 * Import profiles and import batches, stored through the shared DbContext. Add and Remove only
 * mark entities, and the changes are written on the next SaveChanges. Profiles are listed by name,
 * and batches are listed newest first.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Imports;
using TorroLix.Domain.Imports;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfImportProfileRepository : IImportProfileRepository
{
    private readonly TorroLixDbContext _context;

    public EfImportProfileRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(ImportProfile profile)
    {
        _context.ImportProfiles.Add(profile);
    }

    public void Remove(ImportProfile profile)
    {
        _context.ImportProfiles.Remove(profile);
    }

    public Task<ImportProfile?> GetByIdAsync(Guid profileId, CancellationToken cancellationToken)
    {
        return _context.ImportProfiles.SingleOrDefaultAsync(p => p.Id == profileId, cancellationToken);
    }

    public async Task<IReadOnlyList<ImportProfile>> GetAllAsync(CancellationToken cancellationToken)
    {
        return await _context.ImportProfiles
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class EfImportBatchRepository : IImportBatchRepository
{
    private readonly TorroLixDbContext _context;

    public EfImportBatchRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(ImportBatch batch)
    {
        _context.ImportBatches.Add(batch);
    }

    /// <summary>
    /// True as soon as one batch carries the profile id. No batch is loaded.
    /// </summary>
    public Task<bool> ExistsForProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        return _context.ImportBatches.AnyAsync(b => b.ImportProfileId == profileId, cancellationToken);
    }

    /// <summary>
    /// Returns the newest batches by start time, with the id breaking ties, untracked. The count
    /// limits the rows, so zero returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ImportBatch>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        return await _context.ImportBatches.AsNoTracking()
            .OrderByDescending(b => b.StartedAtUtc)
            .ThenByDescending(b => b.Id)
            .Take(count)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}

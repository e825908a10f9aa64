/*
 * Loads receivable cases together with their events and follow-ups, so callers get whole
 * aggregates. Split queries fetch each included collection in its own SQL statement rather than
 * one joined result. Cases are found by id, by a set of ids, or by the external source key of
 * their invoice.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfReceivableRepository : IReceivableRepository
{
    private readonly TorroLixDbContext _context;

    public EfReceivableRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(ReceivableCase receivableCase)
    {
        _context.ReceivableCases.Add(receivableCase);
    }

    public Task<ReceivableCase?> GetByIdAsync(Guid receivableCaseId, CancellationToken cancellationToken)
    {
        return _context.ReceivableCases
            .Include(c => c.Events)
            .Include(c => c.FollowUps)
            .AsSplitQuery()
            .SingleOrDefaultAsync(c => c.Id == receivableCaseId, cancellationToken);
    }

    public async Task<IReadOnlyList<ReceivableCase>> GetByIdsAsync(IReadOnlyCollection<Guid> receivableCaseIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receivableCaseIds);

        // A null collection throws, and an empty one matches no case.
        var ids = receivableCaseIds.ToList();
        return await _context.ReceivableCases
            .Include(c => c.Events)
            .Include(c => c.FollowUps)
            .AsSplitQuery()
            .Where(c => ids.Contains(c.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ReceivableCase>> GetByInvoiceSourceAsync(SourceKey source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A case matches through a subquery on invoices when its invoice carries this external
        // source key. Several cases of one invoice can be returned.
        var key = source.Value;

        return await _context.ReceivableCases
            .Include(c => c.Events)
            .Include(c => c.FollowUps)
            .AsSplitQuery()
            .Where(c => _context.Invoices.Any(i => i.Id == c.InvoiceId && i.ExternalSourceKey == key))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}

/*
 * Adds and loads invoices through the injected context, either by id or by the external source key
 * stored on each invoice; results are tracked, so edits to them are saved along with that context.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Invoices;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="IInvoiceRepository"/> over <see cref="TorroLixDbContext"/>.
/// </summary>
internal sealed class EfInvoiceRepository(TorroLixDbContext context) : IInvoiceRepository
{
    public void Add(Invoice invoice) => context.Invoices.Add(invoice);

    /// <summary>
    /// Returns null when no invoice has the id; SingleOrDefaultAsync throws if two do.
    /// </summary>
    public Task<Invoice?> GetByIdAsync(Guid invoiceId, CancellationToken cancellationToken) =>
        context.Invoices.SingleOrDefaultAsync(i => i.Id == invoiceId, cancellationToken);

    public async Task<IReadOnlyList<Invoice>> GetBySourceAsync(SourceKey source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only the key's Value is compared; an unmatched key gives an empty list.
        var key = source.Value;
        return await context.Invoices
            .Where(i => i.ExternalSourceKey == key)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}

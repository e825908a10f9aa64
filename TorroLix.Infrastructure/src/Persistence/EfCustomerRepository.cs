/*
 * Adds and looks up customers through the injected context, either by id or by the external source
 * key stored on each customer; lookups are tracked, so edits to returned customers are saved with
 * that context.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Customers;
using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="ICustomerRepository"/> over <see cref="TorroLixDbContext"/>.
/// </summary>
internal sealed class EfCustomerRepository(TorroLixDbContext context) : ICustomerRepository
{
    public void Add(Customer customer) => context.Customers.Add(customer);

    /// <summary>
    /// Returns null when no customer has the id; SingleOrDefaultAsync throws if more than one does.
    /// </summary>
    public Task<Customer?> GetByIdAsync(Guid customerId, CancellationToken cancellationToken) =>
        context.Customers.SingleOrDefaultAsync(c => c.Id == customerId, cancellationToken);

    public async Task<IReadOnlyList<Customer>> GetBySourceAsync(SourceKey source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only the plain key value held by SourceKey is compared; an unmatched key yields an empty
        // list, not null.
        var key = source.Value;
        return await context.Customers
            .Where(c => c.ExternalSourceKey == key)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}

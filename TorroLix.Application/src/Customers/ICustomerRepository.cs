/*
 * Adds customers, loads a single customer by id, which may be null, and loads all customers for a
 * SourceKey.
 */
using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;

namespace TorroLix.Application.Customers;

public interface ICustomerRepository
{
    void Add(Customer customer);

    Task<Customer?> GetByIdAsync(Guid customerId, CancellationToken cancellationToken);

    Task<IReadOnlyList<Customer>> GetBySourceAsync(SourceKey source, CancellationToken cancellationToken);
}

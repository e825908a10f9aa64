/*
 * Adds invoices, loads a single invoice by id, which may be null, and loads all invoices for a
 * SourceKey.
 */
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;

namespace TorroLix.Application.Invoices;

public interface IInvoiceRepository
{
    void Add(Invoice invoice);

    Task<Invoice?> GetByIdAsync(Guid invoiceId, CancellationToken cancellationToken);

    Task<IReadOnlyList<Invoice>> GetBySourceAsync(SourceKey source, CancellationToken cancellationToken);
}

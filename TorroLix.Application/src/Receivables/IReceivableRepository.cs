/*
 * Adds receivable cases and loads them by a single id, by a batch of ids, or by the source of
 * their invoices.
 */
using TorroLix.Domain.Common;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

public interface IReceivableRepository
{
    void Add(ReceivableCase receivableCase);

    Task<ReceivableCase?> GetByIdAsync(Guid receivableCaseId, CancellationToken cancellationToken);

    /// <summary>
    /// Nothing in the signature ties the order or length of the result to the ids passed in.
    /// </summary>
    Task<IReadOnlyList<ReceivableCase>> GetByIdsAsync(
        IReadOnlyCollection<Guid> receivableCaseIds,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ReceivableCase>> GetByInvoiceSourceAsync(SourceKey source, CancellationToken cancellationToken);
}

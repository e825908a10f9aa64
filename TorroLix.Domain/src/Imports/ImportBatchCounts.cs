/*
 * Bundles the twelve counters of one import run as an immutable record, with EnsureValid checking
 * only that none is negative.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Imports;

/// <summary>Die Zähler eines Importlaufs als Wertobjekt.</summary>
public sealed record ImportBatchCounts(
    int RowsRead,
    int RowsProcessed,
    int NewCustomers,
    int UpdatedCustomers,
    int NewInvoices,
    int UpdatedInvoices,
    int InvoicesMarkedPaid,
    int Unchanged,
    int DuplicateRows,
    int Conflicts,
    int InvalidRows,
    int MissingFromSnapshot)
{
    /// <summary>Kein Zähler darf negativ sein.</summary>
    public void EnsureValid()
    {
        // A new counter must be added to this array to be checked. Relations between counts, e.g.
        // RowsProcessed exceeding RowsRead, are not tested.
        int[] all = [RowsRead, RowsProcessed, NewCustomers, UpdatedCustomers, NewInvoices, UpdatedInvoices,
            InvoicesMarkedPaid, Unchanged, DuplicateRows, Conflicts, InvalidRows, MissingFromSnapshot];
        if (all.Any(count => count < 0))
            throw new DomainRuleViolationException("Importzähler dürfen nicht negativ sein.");
    }
}

using TorroLix.Domain.Customers;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Imports.Planning;

/// <summary>Der Datenbestand einer Quelle, gegen den ein Import geplant und ausgeführt wird.</summary>
internal sealed record ImportDataSnapshot(
    IReadOnlyList<Customer> Customers,
    IReadOnlyList<Invoice> Invoices,
    IReadOnlyList<ReceivableCase> Cases);

using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Imports.Planning;

/// <summary>Alle Eingaben für die Analyse eines Imports.</summary>
internal sealed record ImportPlanInput(
    SourceKey Source,
    ImportMode Mode,
    ReceivablesReadResult ReadResult,
    IReadOnlyList<Customer> Customers,
    IReadOnlyList<Invoice> Invoices,
    IReadOnlyList<ReceivableCase> Cases,
    DateTimeOffset NowUtc);

using TorroLix.Domain.Common;
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// Result of planning an import: the other data sets the intent methods need on top of the preview
/// itself. The planner is pure: computing a plan writes nothing.
/// </summary>
internal sealed record ImportPlan(
    IReadOnlyList<ImportPreviewRow> Rows,
    IReadOnlyList<PlannedNewCustomer> NewCustomers,
    IReadOnlyList<PlannedCustomerUpdate> CustomerUpdates,
    IReadOnlyList<PlannedNewInvoice> NewInvoices,
    IReadOnlyList<PlannedInvoiceUpdate> InvoiceUpdates,
    IReadOnlyList<PlannedMissingInvoice> MissingInvoices,
    ImportBatchCounts Counts,
    string DataToken);

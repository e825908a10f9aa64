using TorroLix.Domain.Common;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// An open item the book did not have, and how it resolved to a customer.
///
/// Unversioned: only VoidImportBatchCommand reads it, and it pre-checks on the tally, not on this
/// plan.
/// </summary>
internal sealed record PlannedNewInvoice(
    int? LineNumber,
    Guid? ExistingCustomerId,
    string? NewCustomerKey,
    SourceOpenItem Item,
    CurrencyCode Currency);

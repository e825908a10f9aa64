using TorroLix.Domain.Common;

namespace TorroLix.Application.Imports.Planning;

/// <summary>
/// An invoice matched by number that the file would change, and its post-apply state.
///
/// Reapplying re-reads what is live instead of patching this record: money that arrives after the
/// preview has to survive an apply, and so has to survive a reapply of the same bytes. MarkPaid
/// still has to be here, because it is part of what MarkingSource.AccountsReceivable counts.
/// </summary>
internal sealed record PlannedInvoiceUpdate(
    int? LineNumber,
    Guid InvoiceId,
    SourceOpenItem Item,
    CurrencyCode Currency,
    bool ApplyInvoiceNumber,
    bool MarkPaid,
    IReadOnlyList<string> Changes);

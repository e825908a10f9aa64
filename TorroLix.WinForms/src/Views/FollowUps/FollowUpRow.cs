/*
 * Flattens one FollowUpWorkItem into plain values for the follow-up list. Dates become DateTime at
 * midnight, and money splits into an amount and a currency code. Reason and case status become
 * display texts through DisplayTexts. The source item is kept, and the two ids read through to it.
 */
using TorroLix.Application.Receivables;
using TorroLix.Domain.Receivables;
using TorroLix.WinForms.Common;

namespace TorroLix.WinForms.Views.FollowUps;

/// <summary>
/// Datensatz der Wiedervorlagen-Liste.
/// </summary>
internal sealed class FollowUpRow
{
    /// <summary>
    /// Kept so code working with a selected row can reach the full work item. FollowUpId and
    /// ReceivableCaseId always reflect it rather than a copy.
    /// </summary>
    public required FollowUpWorkItem Item { get; init; }

    public Guid FollowUpId => Item.FollowUpId;
    public Guid ReceivableCaseId => Item.ReceivableCaseId;
    public required DateTime DueDate { get; init; }
    public required FollowUpDueState State { get; init; }
    public required FollowUpStatus Status { get; init; }
    public required string Reason { get; init; }
    public required string CustomerName { get; init; }
    public required string InvoiceNumber { get; init; }
    public required decimal OpenAmount { get; init; }
    public required string Currency { get; init; }
    public required string CaseStatus { get; init; }
    /// <summary>
    /// Null whenever the work item has no completion date.
    /// </summary>
    public DateTime? CompletedDate { get; init; }

    /// <summary>
    /// Throws ArgumentNullException for a null item; otherwise it builds a new row on each call.
    /// Each DateOnly becomes that day at 00:00 with an unspecified DateTimeKind. Case status text
    /// is derived from both the case status and the invoice status.
    /// </summary>
    public static FollowUpRow From(FollowUpWorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new FollowUpRow
        {
            Item = item,
            DueDate = item.DueDate.ToDateTime(TimeOnly.MinValue),
            State = item.DueState,
            Status = item.Status,
            Reason = DisplayTexts.For(item.Reason),
            CustomerName = item.CustomerName,
            InvoiceNumber = item.InvoiceNumber,
            OpenAmount = item.OpenAmount.Amount,
            Currency = item.OpenAmount.Currency.Value,
            CaseStatus = DisplayTexts.CaseStatus(item.CaseStatus, item.InvoiceStatus),
            CompletedDate = item.CompletedDate?.ToDateTime(TimeOnly.MinValue)
        };
    }
}

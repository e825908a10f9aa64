/*
 * Turns a ReceivableWorkItem into a flat display row for the grid. All texts are resolved through
 * DisplayTexts. Dates become DateTime values at midnight, and money is split into amount and
 * currency code. From is the only place in the shown code that fills the required properties.
 */
using TorroLix.Application.Receivables;
using TorroLix.Domain.Receivables.Workflow;
using TorroLix.WinForms.Common;

namespace TorroLix.WinForms.Views.Receivables;

/// <summary>
/// Anzeigezeile einer Forderung: alle Texte bereits aufgelöst, die Grid-Komponente enthält keinerlei
/// Fachwissen über Proposals oder Grenzwerte.
/// </summary>
internal sealed class ReceivableRow
{
    public required Guid ReceivableCaseId { get; init; }

    public required WorkPriority Priority { get; init; }

    public required string CustomerName { get; init; }

    public required string InvoiceNumber { get; init; }

    public required decimal OpenAmount { get; init; }

    public required string Currency { get; init; }

    public required DateTime DueDate { get; init; }

    /// <summary>Null wenn die Rechnung noch nicht fällig oder bereits beglichen ist.</summary>
    public int? DaysOverdue { get; init; }

    public required string Status { get; init; }

    public required string ProposedAction { get; init; }

    public required string Reason { get; init; }

    public DateTime? NextFollowUp { get; init; }

    /// <summary>Kurzer Hinweis auf trust-/vollständigkeitsrelevante Zustände, sonst leer.</summary>
    public required string ReviewHint { get; init; }

    /// <summary>
    /// today is used only to decide whether DaysOverdue is shown. Example: if the due date is today
    /// or earlier and the item is unsettled, the item's value is passed through (possibly 0). If it
    /// is due tomorrow or already settled, DaysOverdue is null.
    /// </summary>
    public static ReceivableRow From(ReceivableWorkItem item, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(item);

        // For ReviewHint, a closed case with an open amount takes precedence over the
        // missing-from-source hint. Without a review flag the hint is empty rather than null.
        return new ReceivableRow
        {
            ReceivableCaseId = item.ReceivableCaseId,
            Priority = item.Priority,
            CustomerName = item.CustomerName,
            InvoiceNumber = item.InvoiceNumber,
            OpenAmount = item.OpenAmount.Amount,
            Currency = item.OpenAmount.Currency.Value,
            DueDate = item.DueDate.ToDateTime(TimeOnly.MinValue),
            DaysOverdue = item.DueDate <= today && !item.IsSettled ? item.DaysOverdue : null,
            Status = DisplayTexts.CaseStatus(item.CaseStatus, item.InvoiceStatus),
            ProposedAction = DisplayTexts.For(item.ProposedAction),
            Reason = DisplayTexts.Reason(item.Proposal),
            NextFollowUp = item.NextFollowUp?.DueDate.ToDateTime(TimeOnly.MinValue),
            ReviewHint = !item.HasReviewFlag
                ? string.Empty
                : item.IsClosedWithOpenAmount
                    ? "Abgeschlossen trotz offener Rechnung"
                    : "Fehlt im OP-Bestand"
        };
    }
}

/*
 * Builds the receivables work queue: each stored record is run through the domain workflow for a
 * given day to get a proposed action and days overdue, filtered by the chosen view, then sorted
 * into working order. Sorting goes by priority, then by position in ActionOrder (disputes first;
 * an action missing from the array gets index -1 and sorts ahead of all), unsettled before
 * settled, most days overdue first, due date, customer name case-insensitive then ordinal, invoice
 * number, and finally case id, so equal rows keep a fixed order. Evaluation and filtering both
 * take today from the caller rather than the clock.
 */
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

/// <summary>Wendet die Domain-Regeln auf den Arbeitsstand einer Forderung an.</summary>
internal static partial class WorkQueueRules
{
    /// <summary>Die Arbeitsart einer Vorgangsreihenfolge — je kleiner, desto dringender.</summary>
    private static readonly ReceivableActionType[] ActionOrder =
    [
        ReceivableActionType.ResolveDispute,
        ReceivableActionType.ReviewRequired,
        ReceivableActionType.FollowUpPaymentPromise,
        ReceivableActionType.PrepareReminder,
        ReceivableActionType.ReviewMissingFromSource,
        ReceivableActionType.NoAction
    ];

    /// <summary>Wendet die Domain-Regeln auf den Arbeitsstand einer Forderung an.</summary>
    public static ReceivableWorkItem ToWorkItem(
        ReceivableWorkQueueRecord record,
        DateOnly today,
        WorkflowSettings settings)
    {
        // The proposal is the source of DaysOverdue for the work item, so the Overdue filter and
        // the sort both rest on this evaluation for the given day.
        var proposal = ReceivableWorkflow.Evaluate(ToFacts(record), today, settings);
        // A paid invoice is never flagged as a source problem, even if it is missing from the
        // source.
        var sourceProblem = record.InvoiceStatus != Domain.Invoices.InvoiceStatus.Paid
            && record.MissingFromSourceSinceUtc is not null;

        // Of all open follow-ups, only the one with the earliest due date is carried into the work
        // item.
        return new ReceivableWorkItem(
            record.ReceivableCaseId,
            record.CustomerName,
            record.InvoiceNumber,
            record.OpenAmount,
            record.DueDate,
            proposal.DaysOverdue,
            record.InvoiceStatus,
            record.CaseStatus,
            record.PausedUntil,
            proposal,
            record.OpenFollowUps.MinBy(f => f.DueDate),
            sourceProblem);
    }

    /// <summary>Filtert eine einzelne Vorgangszeile nach der gewählten Arbeitsansicht.</summary>
    public static bool Matches(ReceivableWorkItem item, WorkQueueFilter filter, DateOnly today) =>
        filter switch
        {
            WorkQueueFilter.All => true,
            WorkQueueFilter.DueToday => item.Proposal.IsDueOn(today),
            WorkQueueFilter.Overdue => !item.IsSettled && item.DaysOverdue > 0,
            WorkQueueFilter.PaymentPromises => item.CaseStatus == Domain.Receivables.ReceivableStatus.PaymentPromised,
            WorkQueueFilter.Disputes => item.CaseStatus == Domain.Receivables.ReceivableStatus.Disputed,
            WorkQueueFilter.Reviews => item.HasReviewFlag,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Unbekannter Filter.")
        };

    /// <summary>Bringt die Vorgangszeilen in Arbeitsreihenfolge.</summary>
    public static IReadOnlyList<ReceivableWorkItem> Sort(IEnumerable<ReceivableWorkItem> items) =>
        items.OrderBy(i => i.Priority)
            .ThenBy(i => Array.IndexOf(ActionOrder, i.ProposedAction))
            .ThenBy(i => i.IsSettled)
            .ThenByDescending(i => i.DaysOverdue)
            .ThenBy(i => i.DueDate)
            .ThenBy(i => i.CustomerName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.CustomerName, StringComparer.Ordinal)
            .ThenBy(i => i.InvoiceNumber, StringComparer.Ordinal)
            .ThenBy(i => i.ReceivableCaseId)
            .ToList();

    /// <summary>
    /// Copies only the reason and due date of each follow-up into a new list, so the workflow sees
    /// no other follow-up fields.
    /// </summary>
    private static List<WorkflowFollowUp> ToWorkflowFollowUps(IReadOnlyList<FollowUpItem> followUps) =>
        followUps.Select(f => new WorkflowFollowUp(f.Reason, f.DueDate)).ToList();
}

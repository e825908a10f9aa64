/*
 * Builds the workflow facts from an invoice and its receivable case, keeping only the reason and
 * due date of follow-ups that are still open. The invoice's missing-from-source timestamp is
 * reduced to a flag.
 */
using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables.Workflow;

public sealed partial record ReceivableWorkflowFacts
{
    /// <summary>Die Fakten aus Rechnung und Vorgang mit seinen offenen Wiedervorlagen.</summary>
    public static ReceivableWorkflowFacts From(Invoice invoice, ReceivableCase receivableCase)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(receivableCase);
        return new ReceivableWorkflowFacts(
            receivableCase.Id,
            invoice.Status,
            invoice.DueDate,
            receivableCase.Status,
            receivableCase.PausedUntil,
            invoice.MissingFromSourceSinceUtc.HasValue,
            receivableCase.FollowUps.Where(f => f.IsOpen).Select(f => new WorkflowFollowUp(f.Reason, f.DueDate)).ToList());
    }
}

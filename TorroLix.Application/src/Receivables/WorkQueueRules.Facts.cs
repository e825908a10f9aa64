using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

internal static partial class WorkQueueRules
{
    /// <summary>Die Workflow-Fakten einer Vorgangszeile.</summary>
    private static ReceivableWorkflowFacts ToFacts(ReceivableWorkQueueRecord record) => new(
        record.ReceivableCaseId,
        record.InvoiceStatus,
        record.DueDate,
        record.CaseStatus,
        record.PausedUntil,
        record.MissingFromSourceSinceUtc is not null,
        ToWorkflowFollowUps(record.OpenFollowUps));
}

using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

public sealed partial record ReceivableDetail
{
    /// <summary>Die Workflow-Fakten dieses Stands.</summary>
    public ReceivableWorkflowFacts ToFacts() => new(
        ReceivableCaseId,
        InvoiceStatus,
        DueDate,
        CaseStatus,
        PausedUntil,
        MissingFromSourceSinceUtc is not null,
        OpenFollowUps.Select(f => new WorkflowFollowUp(f.Reason, f.DueDate)).ToList());
}

using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables.Workflow;

/// <summary>
/// Die Workflow-Sicht auf eine Wiedervorlage: Grund und Fälligkeit — das, was die Zustandsmaschine braucht.
/// </summary>
public sealed record WorkflowFollowUp(FollowUpReason Reason, DateOnly DueDate);

/// <summary>
/// Die Workflow-Sicht auf einen Vorgang: die Zustände, die Fälligkeit, der Pausentermin, die offenen
/// Wiedervorlagen und der Hinweis auf fehlende Quelldaten (die Maschine schreibt nichts fort).
/// </summary>
/// <param name="ReceivableCaseId">Der Vorgang.</param>
/// <param name="InvoiceStatus">Der Zustand der Rechnung.</param>
/// <param name="DueDate">Der Zahlungstermin.</param>
/// <param name="CaseStatus">Der Zustand des Vorgangs.</param>
/// <param name="PausedUntil">Der Pausentermin; wirkt nur bei
/// <see cref="ReceivableStatus.PaymentPromised"/>.</param>
/// <param name="IsMissingFromSource">Hinweis: Papier, das die Quelle nicht kennt.</param>
/// <param name="OpenFollowUps">Die zu diesem Vorgang offenen Wiedervorlagen.</param>
public sealed partial record ReceivableWorkflowFacts(
    Guid ReceivableCaseId,
    InvoiceStatus InvoiceStatus,
    DateOnly DueDate,
    ReceivableStatus CaseStatus,
    DateOnly? PausedUntil,
    bool IsMissingFromSource,
    IReadOnlyList<WorkflowFollowUp> OpenFollowUps);

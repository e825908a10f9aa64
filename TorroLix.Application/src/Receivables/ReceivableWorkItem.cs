using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Eine Zeile des Arbeitsvorrats mit dem für den Stichtag berechneten
/// Vorschlag.
/// </summary>
public sealed record ReceivableWorkItem(
    Guid ReceivableCaseId,
    string CustomerName,
    string InvoiceNumber,
    Money OpenAmount,
    DateOnly DueDate,
    int DaysOverdue,
    InvoiceStatus InvoiceStatus,
    ReceivableStatus CaseStatus,
    DateOnly? PausedUntil,
    ActionProposal Proposal,
    FollowUpItem? NextFollowUp,
    bool HasReviewFlag)
{
    /// <summary>
    /// Both shortcuts only forward the proposal computed for the reference date, so sorting or
    /// filtering by them always agrees with the stored proposal.
    /// </summary>
    public ReceivableActionType ProposedAction => Proposal.ActionType;
    public WorkPriority Priority => Proposal.Priority;

    /// <summary>
    /// Die Rechnung ist ausgeglichen.
    /// </summary>
    public bool IsSettled => InvoiceStatus == InvoiceStatus.Paid;

    /// <summary>
    /// Der Vorgang ist geschlossen, die Rechnung aber nicht ausgeglichen.
    /// </summary>
    public bool IsClosedWithOpenAmount =>
        CaseStatus == ReceivableStatus.Closed && InvoiceStatus != InvoiceStatus.Paid;
}

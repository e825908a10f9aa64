using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables.Workflow;

/// <summary>
/// Der Vorschlag der Workflowmaschine für einen Vorgang: welche Aktion fällig ist, warum, und wie dringend sie
/// ist. Unveränderliches Ergebnis.
/// </summary>
/// <param name="ReceivableCaseId">Der Vorgang.</param>
/// <param name="ActionType">Der vorgeschlagene Schritt — oder <see cref="ReceivableActionType.NoAction"/>.</param>
/// <param name="Reason">Die Erklärung, die direkt in der Arbeitsliste erscheint.</param>
/// <param name="Priority">Sortierung und Schwerpunkt der Arbeitsliste.</param>
/// <param name="DueDate">Der Tag des Vorschlags; ohne festen Termin (erledigt, nur noch klären) ist er
/// <see langword="null"/>.</param>
/// <param name="RequiresHumanDecision">Ob die Aktion eine menschliche Entscheidung verlangt (Versand,
/// Eskalation, Übergabe …). Der Domain-Kern nimmt sie niemals ab.</param>
/// <param name="DaysOverdue">Überfälligkeit nach Fälligkeit; ohne Rückstand 0.</param>
/// <param name="Rule">Die Regel, die entschieden hat.</param>
public sealed record ActionProposal(
    Guid ReceivableCaseId,
    ReceivableActionType ActionType,
    ActionReason Reason,
    WorkPriority Priority,
    DateOnly? DueDate,
    bool RequiresHumanDecision,
    int DaysOverdue,
    WorkflowRule Rule)
{
    /// <summary>
    /// Ob die vorgeschlagene Aktion am <paramref name="today"/> ausgeführt werden kann: ihr Termin ist erreicht.
    /// Eine Aktion <em>vor</em> ihrem Termin kommt gar nicht erst in die Arbeitsliste des Tages.
    /// <see cref="ReceivableActionType.NoAction"/> ist nie fällig; ohne Termin ist eine echte Aktion sofort
    /// fällig.
    /// </summary>
    public bool IsDueOn(DateOnly today) =>
        ActionType != ReceivableActionType.NoAction
        && (DueDate is not { } due || due <= today);
}

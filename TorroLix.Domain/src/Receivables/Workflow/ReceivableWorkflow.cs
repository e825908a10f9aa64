using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables.Workflow;

/// <summary>
/// Die regelbasierte Workflowmaschine: übersetzt Fakten in einen <see cref="ActionProposal"/>. Sie schreibt nichts
/// fort und versendet nichts — nur Zustände, Fälligkeitsdaten, offene Wiedervorlagen und die Workflow-Einstellungen
/// werden ausgewertet.
/// </summary>
public static class ReceivableWorkflow
{
    /// <summary>Die Reihenfolge der Regeln; die erste greifende entscheidet.</summary>
    public static IReadOnlyList<WorkflowRule> RuleOrder { get; } =
    [
        WorkflowRule.Settled,           // beglichene Rechnung hat das letzte Wort
        WorkflowRule.ClosedWithOpenAmount,
        WorkflowRule.MissingFromSource, // Konflikt: Papier, das die Quelle nicht kennt
        WorkflowRule.Dispute,
        WorkflowRule.PaymentPromise,
        WorkflowRule.NotOverdue,
        WorkflowRule.Overdue,
    ];

    /// <summary>
    /// Bewertet den Vorgang am <paramref name="today"/>. Entscheidet die <em>erste</em> greifende Regel in
    /// <see cref="RuleOrder"/>.
    /// </summary>
    public static ActionProposal Evaluate(ReceivableWorkflowFacts facts, DateOnly today, WorkflowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(settings);

        // The order of RuleOrder is significant: a settled invoice wins over a dispute or a
        // promise, and the date rules only decide when no state rule has matched.
        foreach (var rule in RuleOrder)
        {
            if (Applies(rule, facts, today, settings))
                return Propose(rule, facts, today, settings);
        }

        // Die Regeln „überfällig" und „noch nicht überfällig" stehen zuletzt und decken gemeinsam jeden Tag ab;
        // die leere Auswertung ist damit praktisch ausgeschlossen.
        throw new InvalidOperationException("Für den Vorgang greift keine Workflowregel.");
    }

    /// <summary>
    /// Alle greifenden Regeln in Priorität — dieselbe Auswertung wie <see cref="Evaluate"/>.
    /// </summary>
    public static IReadOnlyList<WorkflowRule> GetApplicableRules(
        ReceivableWorkflowFacts facts,
        DateOnly today,
        WorkflowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(settings);
        // Unlike Evaluate this does not stop at the first match, so several state rules can appear
        // together with exactly one of the two date rules.
        return RuleOrder.Where(rule => Applies(rule, facts, today, settings)).ToList();
    }

    /// <summary>Der letzte Tag der Schonfrist: Fälligkeit plus <see cref="WorkflowSettings.GraceDays"/>.</summary>
    public static DateOnly LastGraceDay(DateOnly dueDate, WorkflowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A negative GraceDays would move the last grace day before the due date and start dunning
        // earlier.
        return dueDate.AddDays(settings.GraceDays);
    }

    /// <summary>
    /// Greift die Regel? Die Sperrregeln übernehmen die <strong>einzige</strong> Sperrbegründung aus
    /// <see cref="CollectionPolicy.GetBlockReason"/> — nicht jede ihre eigene Abfrage.
    /// </summary>
    private static bool Applies(
        WorkflowRule rule,
        ReceivableWorkflowFacts facts,
        DateOnly today,
        WorkflowSettings settings) =>
        rule switch
        {
            WorkflowRule.Settled => BlockReason(facts, today) == CollectionBlockReason.InvoicePaid,
            WorkflowRule.ClosedWithOpenAmount =>
                BlockReason(facts, today) == CollectionBlockReason.CaseClosed,
            WorkflowRule.MissingFromSource => facts.IsMissingFromSource,
            WorkflowRule.Dispute => facts.CaseStatus == ReceivableStatus.Disputed,
            WorkflowRule.PaymentPromise => facts.CaseStatus == ReceivableStatus.PaymentPromised,
            WorkflowRule.NotOverdue => today <= LastGraceDay(facts.DueDate, settings),
            WorkflowRule.Overdue => today > LastGraceDay(facts.DueDate, settings),
            _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unbekannte Workflowregel."),
        };

    /// <summary>
    /// Builds the proposal for a rule that Applies has already confirmed; the same rule is stored
    /// in the proposal so the work list can show which rule decided.
    /// </summary>
    private static ActionProposal Propose(
        WorkflowRule rule,
        ReceivableWorkflowFacts facts,
        DateOnly today,
        WorkflowSettings settings)
    {
        // A paid invoice always reports zero overdue days, even when the due date lies in the
        // past.
        var daysOverdue = facts.InvoiceStatus == InvoiceStatus.Paid
            ? 0
            : DueDates.DaysOverdue(facts.DueDate, today);

        // Every proposal except NoAction requires a human decision; nothing proposed here is ever
        // carried out automatically.
        ActionProposal Proposal(
            ReceivableActionType type,
            ActionReason reason,
            WorkPriority priority,
            DateOnly? dueDate) =>
            new(
                facts.ReceivableCaseId,
                type,
                reason,
                priority,
                dueDate,
                RequiresHumanDecision: type != ReceivableActionType.NoAction,
                daysOverdue,
                rule);

        // Ohne eigene Aktion sagt die heute fällige offene Wiedervorlage, was zu tun ist — sonst bleibt es bei
        // keiner Aktion.
        ActionProposal NoActionOrDueFollowUp(ActionReason reason, DateOnly? nextChange)
        {
            // The earliest follow-up due on or before today replaces the quiet proposal, whatever
            // its reason, so a pending follow-up is never hidden behind NoAction.
            var due = DueFollowUp(facts, today);
            return due is null
                ? Proposal(ReceivableActionType.NoAction, reason, WorkPriority.Low, nextChange)
                : Proposal(
                    ReceivableActionType.ReviewRequired,
                    ActionReason.FollowUpDue,
                    WorkPriority.Normal,
                    due.DueDate);
        }

        // With due date the 10th and three grace days, the last grace day is the 13th and dunning
        // may start on the 14th; this date serves both as the next change while not overdue and as
        // the reminder date once overdue.
        var lastGrace = LastGraceDay(facts.DueDate, settings);
        var startDunning = lastGrace.AddDays(1);

        // The rule comes from Applies, so each branch may rely on its own condition having held
        // and on every earlier rule in RuleOrder having failed.
        return rule switch
        {
            WorkflowRule.Settled => Proposal(
                ReceivableActionType.NoAction, ActionReason.InvoicePaid, WorkPriority.Low, null),
            WorkflowRule.ClosedWithOpenAmount => Proposal(
                ReceivableActionType.ReviewRequired,
                ActionReason.ClosedWithOpenAmount,
                WorkPriority.CriticalReview,
                today),
            WorkflowRule.MissingFromSource => Proposal(
                ReceivableActionType.ReviewMissingFromSource,
                ActionReason.MissingFromSource,
                WorkPriority.CriticalReview,
                today),
            WorkflowRule.Dispute => ResolveDispute(),
            WorkflowRule.PaymentPromise => PaymentPromise(),
            WorkflowRule.NotOverdue => NoActionOrDueFollowUp(
                facts.DueDate > today ? ActionReason.NotYetDue
                : facts.DueDate == today ? ActionReason.DueToday
                : ActionReason.WithinGracePeriod,
                startDunning),
            WorkflowRule.Overdue => Proposal(
                ReceivableActionType.PrepareReminder,
                ActionReason.Overdue,
                daysOverdue >= settings.StronglyOverdueDays ? WorkPriority.High : WorkPriority.Normal,
                startDunning),
            _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unbekannte Workflowregel."),
        };

        ActionProposal ResolveDispute()
        {
            // Only dispute-review follow-ups count here; other open follow-ups do not move the
            // dispute date. The earliest one wins, so with reviews due on the 3rd and the 10th the
            // 3rd decides.
            var due = facts.OpenFollowUps
                .Where(f => f.Reason == FollowUpReason.DisputeReview)
                .MinBy(f => f.DueDate);
            // Die Überprüfung ist fällig — oder ihr Termin fehlt: dann eben heute. Erst ein noch nicht fälliger
            // Termin wartet ab.
            var reviewDue = due is null || due.DueDate <= today;
            // A missing or already reached review is proposed at high priority on its own date, or
            // today if none exists; a future review stays a low-priority proposal on its date, so
            // IsDueOn keeps it off today's list until then.
            return Proposal(
                ReceivableActionType.ResolveDispute,
                reviewDue ? ActionReason.DisputeOpen : ActionReason.DisputeReviewScheduled,
                reviewDue ? WorkPriority.High : WorkPriority.Low,
                reviewDue ? due?.DueDate ?? today : due!.DueDate);
        }

        ActionProposal PaymentPromise()
        {
            // Die Mahnung darf am Tag nach dem Pausentermin wieder erscheinen.
            var resumeAt = facts.PausedUntil?.AddDays(1);
            // Any result other than an active promise block counts as an expired promise, so it is
            // followed up at high priority with the day after PausedUntil as its date, or no date
            // if PausedUntil is null.
            var block = BlockReason(facts, today);
            // Sperre abgelaufen: die Zahlungszusage ist nachzuhalten, Termin ist der Tag nach dem Pausentermin.
            if (block != CollectionBlockReason.PaymentPromiseActive)
                return Proposal(
                    ReceivableActionType.FollowUpPaymentPromise,
                    ActionReason.PaymentPromiseOverdue,
                    WorkPriority.High,
                    resumeAt);
            // Solange die Sperre wirkt, nennt sie den Tag nach dem Pausentermin; eine heute fällige
            // Wiedervorlage geht vor.
            return NoActionOrDueFollowUp(ActionReason.PaymentPromiseActive, resumeAt);
        }
    }

    /// <summary>
    /// Die einzige Sperrbegründung für den Vorgang am <paramref name="today"/> aus
    /// <see cref="CollectionPolicy.GetBlockReason"/>.
    /// </summary>
    private static CollectionBlockReason? BlockReason(
        ReceivableWorkflowFacts facts,
        DateOnly today) =>
        CollectionPolicy.GetBlockReason(
            facts.InvoiceStatus,
            facts.CaseStatus,
            facts.PausedUntil,
            today);

    /// <summary>
    /// Die heute fällige offene Wiedervorlage — die frühestfällige am <paramref name="today"/> — oder
    /// <see langword="null"/>.
    /// </summary>
    private static WorkflowFollowUp? DueFollowUp(
        ReceivableWorkflowFacts facts,
        DateOnly today) =>
        facts.OpenFollowUps
            .Where(f => f.DueDate <= today)
            .MinBy(f => f.DueDate);
}

/*
 * Checks which outbound drafts OutboundMailPolicy stops. It gets both the raw case facts and the
 * workflow's proposal for them, so a reminder passes only when the workflow itself proposes one.
 * General messages are stopped only for closed cases.
 */
using TorroLix.Domain.Communications;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Tests.Domain;

public class OutboundMailPolicyTests
{
    private static readonly DateOnly Today = new(2026, 12, 1);

    /// <summary>
    /// Builds facts for an open invoice that fell due daysOverdue days before Today, then evaluates
    /// the workflow with default settings on those same facts. The policy is given both, just as in
    /// the app.
    /// </summary>
    private static OutboundBlockReason? Block(DraftKind kind, ReceivableStatus status, int daysOverdue, DateOnly? pausedUntil = null, bool missing = false)
    {
        var facts = new ReceivableWorkflowFacts(Guid.NewGuid(), InvoiceStatus.Open, Today.AddDays(-daysOverdue), status, pausedUntil, missing, []);
        return OutboundMailPolicy.GetBlockReason(kind, facts, ReceivableWorkflow.Evaluate(facts, Today, WorkflowSettings.Default));
    }

    [Fact]
    public void Reminders_are_allowed_only_when_the_workflow_proposes_one()
    {
        Assert.Null(Block(DraftKind.PaymentReminder, ReceivableStatus.Active, 20));
        // Two days overdue is too early for a reminder under the default settings, while 20 days
        // is enough.
        Assert.Equal(OutboundBlockReason.NotDueForReminder, Block(DraftKind.PaymentReminder, ReceivableStatus.Active, 2));
        Assert.Equal(OutboundBlockReason.Disputed, Block(DraftKind.PaymentReminder, ReceivableStatus.Disputed, 20));
        Assert.Equal(OutboundBlockReason.PaymentPromiseActive, Block(DraftKind.PaymentReminder, ReceivableStatus.PaymentPromised, 20, Today.AddDays(3)));
        // A promise date that is already past no longer pauses the case, so the 20-day-overdue
        // reminder is allowed again.
        Assert.Null(Block(DraftKind.PaymentReminder, ReceivableStatus.PaymentPromised, 20, Today.AddDays(-1)));
        // A case whose invoice is flagged as missing from its source is blocked even though it is
        // due for a reminder.
        Assert.Equal(OutboundBlockReason.MissingFromSource, Block(DraftKind.PaymentReminder, ReceivableStatus.Active, 20, missing: true));
    }

    [Fact]
    public void General_messages_are_blocked_only_for_closed_cases()
    {
        // A dispute stops reminders but not a general message.
        Assert.Null(Block(DraftKind.General, ReceivableStatus.Disputed, 2));
        Assert.Equal(OutboundBlockReason.CaseClosed, Block(DraftKind.General, ReceivableStatus.Closed, 2));
    }
}

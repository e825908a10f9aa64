/*
 * Drives a receivable case through its domain rules: disputes, payment promises, follow-ups and
 * closing as paid. After each step it checks the case status, its events, CollectionPolicy's block
 * reason and what ReceivableWorkflow proposes. Every case is opened for a fresh overdue invoice
 * built by one helper, and a refused step must throw DomainRuleViolationException. Follow-ups are
 * read through the objects ScheduleFollowUp returns, so the test sees the changes later case
 * methods make to them.
 */
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Tests.Domain;

public class ReceivableCaseTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private static readonly DateOnly Today = new(2026, 12, 1);

    /// <summary>
    /// The invoice is dated 14 days before it falls due, and it falls due daysOverdue days before
    /// Today. The default of 20 days is late enough for the workflow to propose a reminder. The
    /// amount is 100 EUR, all still open.
    /// </summary>
    private static (Invoice Invoice, ReceivableCase Case) OverdueCase(int daysOverdue = 20)
    {
        var invoice = Invoice.Create(Guid.NewGuid(), "RE-1001", null, Today.AddDays(-daysOverdue - 14),
            Today.AddDays(-daysOverdue), new Money(100m, CurrencyCode.Euro), new Money(100m, CurrencyCode.Euro), Now);
        return (invoice, ReceivableCase.Open(invoice.Id, ActorType.User, Now));
    }

    /// <summary>
    /// Rebuilds the facts from the current invoice and case on each call, so every evaluation sees
    /// the latest status and pause date.
    /// </summary>
    private static ActionProposal Evaluate(Invoice invoice, ReceivableCase receivableCase, DateOnly today)
        => ReceivableWorkflow.Evaluate(ReceivableWorkflowFacts.From(invoice, receivableCase), today, WorkflowSettings.Default);

    [Fact]
    public void Dispute_blocks_reminders_until_resolved()
    {
        var (invoice, receivableCase) = OverdueCase();
        Assert.Equal(ReceivableActionType.PrepareReminder, Evaluate(invoice, receivableCase, Today).ActionType);

        receivableCase.RecordDispute("Lieferung unvollständig", ActorType.User, Now);

        Assert.Equal(ReceivableStatus.Disputed, receivableCase.Status);
        Assert.Equal(CollectionBlockReason.Disputed, CollectionPolicy.GetBlockReason(invoice, receivableCase, Today));
        Assert.Equal(ReceivableActionType.ResolveDispute, Evaluate(invoice, receivableCase, Today).ActionType);
        // A case that is already disputed refuses a second dispute.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.RecordDispute("nochmal", ActorType.User, Now));

        receivableCase.ResolveDispute("Gutschrift vereinbart", ActorType.User, Now);
        Assert.Equal(ReceivableStatus.Active, receivableCase.Status);
        // Opening the case counts as the first event, and each dispute step adds exactly one more.
        Assert.Equal([CaseEventType.CaseCreated, CaseEventType.DisputeRecorded, CaseEventType.DisputeResolved],
            receivableCase.Events.Select(e => e.Type));
    }

    [Fact]
    public void Empty_dispute_description_is_refused_without_change()
    {
        var (_, receivableCase) = OverdueCase();
        // A description of only whitespace counts as empty.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.RecordDispute("  ", ActorType.User, Now));
        Assert.Equal(ReceivableStatus.Active, receivableCase.Status);
        // Only the CaseCreated event exists, so the refused dispute left nothing behind.
        Assert.Single(receivableCase.Events);
    }

    [Fact]
    public void Payment_promise_pauses_through_its_date_and_comes_back_due_after_it()
    {
        var (invoice, receivableCase) = OverdueCase();
        // A promise date before the given today is refused.
        Assert.Throws<DomainRuleViolationException>(
            () => receivableCase.RecordPaymentPromise(Today.AddDays(-1), Today, ActorType.User, Now));

        receivableCase.RecordPaymentPromise(Today.AddDays(5), Today, ActorType.User, Now, "telefonisch");

        // On the promise date itself the case is still blocked and nothing is due; the follow-up
        // becomes due on the next day.
        Assert.Equal(CollectionBlockReason.PaymentPromiseActive, CollectionPolicy.GetBlockReason(invoice, receivableCase, Today.AddDays(5)));
        Assert.False(Evaluate(invoice, receivableCase, Today.AddDays(5)).IsDueOn(Today.AddDays(5)));
        var afterPromise = Evaluate(invoice, receivableCase, Today.AddDays(6));
        Assert.Equal(ReceivableActionType.FollowUpPaymentPromise, afterPromise.ActionType);
        Assert.Equal(Today.AddDays(6), afterPromise.DueDate);

        // Ending the promise makes the case active again and clears the pause date, so ordinary
        // collection resumes.
        receivableCase.EndPaymentPromise("nicht gezahlt", Today.AddDays(6), ActorType.User, Now);
        Assert.Equal(ReceivableStatus.Active, receivableCase.Status);
        Assert.Null(receivableCase.PausedUntil);
    }

    [Fact]
    public void Follow_ups_are_scheduled_rescheduled_and_completed()
    {
        var (_, receivableCase) = OverdueCase();
        var followUp = receivableCase.ScheduleFollowUp(FollowUpReason.General, Today.AddDays(2), ActorType.User, Now);

        // Moving a follow-up into the past is refused, and its due date stays as scheduled.
        Assert.Throws<DomainRuleViolationException>(
            () => receivableCase.RescheduleFollowUp(followUp.Id, Today.AddDays(-1), Today, ActorType.User, Now));
        receivableCase.RescheduleFollowUp(followUp.Id, Today.AddDays(4), Today, ActorType.User, Now);
        Assert.Equal(Today.AddDays(4), followUp.DueDate);

        receivableCase.CompleteFollowUp(followUp.Id, ActorType.User, Now);
        Assert.False(followUp.IsOpen);
        Assert.Equal(Now, followUp.CompletedAtUtc);
        // A follow-up that is already completed cannot be completed again.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.CompleteFollowUp(followUp.Id, ActorType.User, Now));
    }

    [Fact]
    public void Dispute_and_promise_changes_cancel_only_the_follow_ups_they_make_void()
    {
        var (_, receivableCase) = OverdueCase();
        receivableCase.RecordPaymentPromise(Today.AddDays(5), Today, ActorType.User, Now);
        var promiseCheck = receivableCase.ScheduleFollowUp(FollowUpReason.PaymentPromiseCheck, Today.AddDays(6), ActorType.User, Now);
        var general = receivableCase.ScheduleFollowUp(FollowUpReason.General, Today.AddDays(3), ActorType.User, Now);
        // The dispute voids only the promise check; the general follow-up stays open through every
        // later step.
        receivableCase.RecordDispute("Ware beschädigt", ActorType.User, Now);
        Assert.Equal(FollowUpStatus.Cancelled, promiseCheck.Status);

        var review = receivableCase.ScheduleFollowUp(FollowUpReason.DisputeReview, Today.AddDays(7), ActorType.User, Now);
        // Resolving the dispute cancels the dispute review scheduled while it was open.
        receivableCase.ResolveDispute("Ersatz geliefert", ActorType.User, Now);
        Assert.Equal(FollowUpStatus.Cancelled, review.Status);

        // After the dispute is resolved, a new promise can be recorded on the same case.
        receivableCase.RecordPaymentPromise(Today.AddDays(5), Today, ActorType.User, Now);
        var secondCheck = receivableCase.ScheduleFollowUp(FollowUpReason.PaymentPromiseCheck, Today.AddDays(6), ActorType.User, Now);
        var secondReview = receivableCase.ScheduleFollowUp(FollowUpReason.DisputeReview, Today.AddDays(8), ActorType.User, Now);
        // Ending the promise cancels its check but leaves the dispute review, which it does not
        // concern, open.
        receivableCase.EndPaymentPromise("nicht gezahlt", Today, ActorType.User, Now);
        Assert.Equal(FollowUpStatus.Cancelled, secondCheck.Status);
        Assert.True(secondReview.IsOpen);
        Assert.True(general.IsOpen);
    }

    [Fact]
    public void Manual_payment_closes_the_case_and_cancels_open_follow_ups()
    {
        var (invoice, receivableCase) = OverdueCase();
        var followUp = receivableCase.ScheduleFollowUp(FollowUpReason.General, Today.AddDays(2), ActorType.User, Now);

        // Records the payment on the invoice as well as on the case, so both sides change in one
        // call.
        receivableCase.RecordManualPayment(invoice, "Kontoauszug geprüft", ActorType.User, Now);

        Assert.True(invoice.IsPaid);
        Assert.True(receivableCase.IsClosed);
        Assert.Equal(FollowUpStatus.Cancelled, followUp.Status);
        Assert.Equal(ReceivableActionType.NoAction, Evaluate(invoice, receivableCase, Today).ActionType);
        // A closed case refuses further disputes.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.RecordDispute("zu spät", ActorType.User, Now));
    }

    [Fact]
    public void Closing_as_paid_needs_a_paid_invoice_of_the_same_case()
    {
        var (invoice, receivableCase) = OverdueCase();
        // The invoice belongs to this case but is still open, so closing is refused.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.CloseAsPaid(invoice, ActorType.System, Now));
        var (otherInvoice, _) = OverdueCase();
        otherInvoice.MarkPaid(Now);
        // This invoice is paid but belongs to another case, so closing is refused as well.
        Assert.Throws<DomainRuleViolationException>(() => receivableCase.CloseAsPaid(otherInvoice, ActorType.System, Now));
    }
}

/*
 * Drives the receivables case service, work queue, follow-up work list and dashboard together on
 * an app started with demo data, one fresh app per test. Cases are found through the work queue by
 * customer name and then loaded as detail, because every change to a case needs the case's current
 * version and a stale version is refused. After each change a test rereads the case or a list to
 * check its status, proposed action, timeline or totals.
 */
using TorroLix.Application.Common.Time;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Common;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Jobs;

/// <summary>The receivables, follow-up and dashboard jobs through the services as the program joins them, on the demo data.</summary>
public class ReceivablesJobsTests
{
    /// <summary>
    /// Finds the case through the unfiltered queue by exact customer name and loads its detail.
    /// Single throws if the name matches no item or more than one, and the null-forgiving operator
    /// assumes the detail exists. Tests call it again after each change because the version they
    /// hold goes stale.
    /// </summary>
    private static async Task<ReceivableDetail> CaseOfAsync(TestApp app, string customer)
    {
        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        var id = queue.Items.Single(i => i.CustomerName == customer).ReceivableCaseId;
        return (await app.Get<ReceivableCaseService>().GetDetailAsync(id, CancellationToken.None))!;
    }

    [Fact]
    public async Task A_recorded_dispute_shows_in_the_queue_and_is_resolved()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var cases = app.Get<ReceivableCaseService>();
        var detail = await CaseOfAsync(app, "Kulanz Bau KG (Demo)");

        // A blank reason is refused as a rule violation and leaves the case unchanged, which is
        // why the next call can still use detail.Version.
        await Assert.ThrowsAsync<DomainRuleViolationException>(
            () => cases.RecordDisputeAsync(detail.ReceivableCaseId, detail.Version, " ", null, CancellationToken.None));
        // The dispute is recorded with a due date five days after the clock's local today.
        await cases.RecordDisputeAsync(detail.ReceivableCaseId, detail.Version, "Menge falsch", app.Get<IClock>().GetLocalToday().AddDays(5), CancellationToken.None);
        // The screen's old version is refused once the case changed.
        await Assert.ThrowsAsync<ReceivableCaseChangedException>(
            () => cases.RecordDisputeAsync(detail.ReceivableCaseId, detail.Version, "nochmal", null, CancellationToken.None));

        var disputes = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.Disputes, CancellationToken.None);
        // The Disputes filter must hold this case exactly once, and its proposed action is
        // resolving the dispute.
        var item = Assert.Single(disputes.Items, i => i.ReceivableCaseId == detail.ReceivableCaseId);
        Assert.Equal(ReceivableActionType.ResolveDispute, item.ProposedAction);

        // The case is reloaded because recording the dispute changed its version.
        var disputed = await CaseOfAsync(app, "Kulanz Bau KG (Demo)");
        await cases.ResolveDisputeAsync(disputed.ReceivableCaseId, disputed.Version, "Gutschrift erteilt", CancellationToken.None);
        var resolved = await CaseOfAsync(app, "Kulanz Bau KG (Demo)");
        // Resolving the dispute returns the case to Active, and the timeline keeps a
        // DisputeResolved event.
        Assert.Equal(ReceivableStatus.Active, resolved.CaseStatus);
        Assert.Contains(resolved.Timeline, e => e.Type == CaseEventType.DisputeResolved);
    }

    [Fact]
    public async Task A_payment_promise_pauses_the_case_and_ends_on_request()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var cases = app.Get<ReceivableCaseService>();
        var today = app.Get<IClock>().GetLocalToday();
        var detail = await CaseOfAsync(app, "Beispiel Logistik AG (Demo)");

        // A promise date of yesterday is refused.
        await Assert.ThrowsAsync<DomainRuleViolationException>(
            () => cases.RecordPaymentPromiseAsync(detail.ReceivableCaseId, detail.Version, today.AddDays(-1), null, CancellationToken.None));
        await cases.RecordPaymentPromiseAsync(detail.ReceivableCaseId, detail.Version, today.AddDays(10), "telefonisch", CancellationToken.None);

        var promised = await CaseOfAsync(app, "Beispiel Logistik AG (Demo)");
        Assert.Equal(CollectionBlockReason.PaymentPromiseActive, promised.CollectionBlock);
        // While the promise for ten days ahead is active, the case is blocked and its proposal is
        // not due today.
        Assert.False(promised.Proposal!.IsDueOn(today));

        await cases.EndPaymentPromiseAsync(promised.ReceivableCaseId, promised.Version, "Zusage zurückgezogen", CancellationToken.None);
        var ended = await CaseOfAsync(app, "Beispiel Logistik AG (Demo)");
        // Once the promise ends, the case proposes preparing a reminder.
        Assert.Equal(ReceivableActionType.PrepareReminder, ended.Proposal!.ActionType);
    }

    [Fact]
    public async Task Marking_paid_closes_the_case_and_takes_it_off_todays_queue()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var detail = await CaseOfAsync(app, "Beispiel Logistik AG (Demo)");

        // The case is marked paid using the version from the first lookup.
        await app.Get<ReceivableCaseService>().MarkInvoicePaidAsync(detail.ReceivableCaseId, detail.Version, "Zahlung auf dem Konto", CancellationToken.None);

        var today = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.DueToday, CancellationToken.None);
        // After payment the case is no longer in today's queue.
        Assert.DoesNotContain(today.Items, i => i.ReceivableCaseId == detail.ReceivableCaseId);
        var paid = await CaseOfAsync(app, "Beispiel Logistik AG (Demo)");
        Assert.Equal(ReceivableStatus.Closed, paid.CaseStatus);
        // Closing the case leaves no open follow-ups.
        Assert.Empty(paid.OpenFollowUps);
    }

    [Fact]
    public async Task Follow_ups_are_created_rescheduled_and_completed_from_the_list()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var cases = app.Get<ReceivableCaseService>();
        var list = app.Get<FollowUpWorkListService>();
        var today = app.Get<IClock>().GetLocalToday();
        var detail = await CaseOfAsync(app, "Heute Druck GmbH (Demo)");

        await cases.ScheduleFollowUpAsync(detail.ReceivableCaseId, detail.Version, FollowUpReason.General, today, CancellationToken.None);
        // The Today list must contain only the new follow-up, so the demo data has no other
        // follow-up due today.
        var due = Assert.Single((await list.GetWorkListAsync(FollowUpWorkListFilter.Today, CancellationToken.None)).Items);
        Assert.Equal(FollowUpDueState.Today, due.DueState);

        // Rescheduling is addressed by the follow-up's reference, not by the case version. Moving
        // it three days out takes it off Today and onto Upcoming.
        await cases.RescheduleFollowUpAsync(due.Reference, today.AddDays(3), CancellationToken.None);
        Assert.Empty((await list.GetWorkListAsync(FollowUpWorkListFilter.Today, CancellationToken.None)).Items);
        var moved = Assert.Single((await list.GetWorkListAsync(FollowUpWorkListFilter.Upcoming, CancellationToken.None)).Items,
            i => i.FollowUpId == due.FollowUpId);
        // The old reference no longer matches the moved follow-up.
        await Assert.ThrowsAsync<FollowUpChangedException>(() => cases.CompleteFollowUpAsync(due.Reference, CancellationToken.None));

        // Completion succeeds only with the reference read after the move.
        await cases.CompleteFollowUpAsync(moved.Reference, CancellationToken.None);
        Assert.Contains((await list.GetWorkListAsync(FollowUpWorkListFilter.Done, CancellationToken.None)).Items, i => i.FollowUpId == due.FollowUpId);
        // The open-only query leaves the completed follow-up out.
        Assert.DoesNotContain(await app.Get<IFollowUpQueries>().GetFollowUpsAsync(includeClosed: false, CancellationToken.None), r => r.FollowUpId == due.FollowUpId);
    }

    [Fact]
    public async Task Dashboard_totals_are_computed_per_currency_from_the_current_data()
    {
        using var app = await TestApp.StartAsync(developmentData: true);

        var summary = await app.Get<DashboardService>().GetSummaryAsync(CancellationToken.None);

        var euro = Assert.Single(summary.Currencies);
        // Demo data has euro amounts only: 8 open cases totalling 25585.50, of which 6 are
        // overdue, totalling 20695.50.
        Assert.Equal(("EUR", 25585.50m, 20695.50m, 8, 6), (euro.Currency, euro.OpenAmount, euro.OverdueAmount, euro.OpenCount, euro.OverdueCount));
        Assert.Equal(1, summary.ActiveDisputes);
        // The single active payment promise is also counted as overdue.
        Assert.Equal((1, 1), (summary.ActivePaymentPromises, summary.OverduePaymentPromises));
    }
}

/*
 * Builds the dashboard figures for open receivables as of the clock's local date. GetSummaryAsync
 * loads the work-queue records and turns each into a work item with WorkQueueRules, using that
 * date and the workflow settings. It drops settled items and derives every total and count from
 * the remaining open items.
 */
using TorroLix.Application.Common.Time;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

public sealed record DashboardSummary(
    DateOnly Today,
    IReadOnlyList<CurrencyTotals> Currencies,
    int DueTodayCount,
    int ActivePaymentPromises,
    int OverduePaymentPromises,
    int ActiveDisputes,
    int OpenReviews,
    int ClosedWithOpenAmount);

public sealed class DashboardService
{
    private readonly IReceivableQueries _queries;
    private readonly IClock _clock;
    private readonly WorkflowSettings _settings;

    public DashboardService(IReceivableQueries queries, IClock clock, WorkflowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(settings);

        _queries = queries;
        _clock = clock;
        _settings = settings;
    }

    public async Task<DashboardSummary> GetSummaryAsync(CancellationToken cancellationToken)
    {
        // The date is read once, so the work-item mapping, the due-today check and the promise
        // check all use the same day, even if the call spans midnight.
        var today = _clock.GetLocalToday();
        var records = await _queries.GetWorkQueueRecordsAsync(cancellationToken).ConfigureAwait(false);
        var items = records.Select(r => WorkQueueRules.ToWorkItem(r, today, _settings)).ToList();
        var open = items.Where(i => !i.IsSettled).ToList();

        // Groups are keyed and sorted by currency code with ordinal comparison, so amounts in
        // different currencies are never added together. An item with DaysOverdue of 0 counts
        // toward the open totals but not the overdue ones.
        var currencies = open
            .GroupBy(i => i.OpenAmount.Currency.Value, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new CurrencyTotals(
                g.Key,
                g.Sum(i => i.OpenAmount.Amount),
                g.Where(i => i.DaysOverdue > 0).Sum(i => i.OpenAmount.Amount),
                g.Count(),
                g.Count(i => i.DaysOverdue > 0)))
            .ToList();

        var promised = open.Where(i => i.CaseStatus == ReceivableStatus.PaymentPromised).ToList();
        // A promise counts as active only when CollectionPolicy returns PaymentPromiseActive for
        // it; every other promised item is counted as overdue. For example, 5 promised items with
        // 3 active give 2 overdue.
        var activePromises = promised
            .Count(i => CollectionPolicy.GetBlockReason(i.InvoiceStatus, i.CaseStatus, i.PausedUntil, today) == CollectionBlockReason.PaymentPromiseActive);

        return new DashboardSummary(
            today,
            currencies,
            open.Count(i => i.Proposal.IsDueOn(today)),
            activePromises,
            promised.Count - activePromises,
            open.Count(i => i.CaseStatus == ReceivableStatus.Disputed),
            open.Count(i => i.HasReviewFlag),
            open.Count(i => i.IsClosedWithOpenAmount));
    }
}

/*
 * Builds the follow-up work list: it reads the clock once, loads records through the queries,
 * turns each record into a work item with a due state derived from today's local date, then
 * filters and sorts them. The three counters are taken from all loaded items before filtering, so
 * switching between the Open, Overdue, Today and Upcoming filters leaves them unchanged.
 */
using TorroLix.Application.Common.Time;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Die FU-Liste mit Fälligkeitszustand. Die Daten kommen aus den Abfragen; der Fälligkeitszustand 
/// wird aus dem heutigen Kalendertag abgeleitet.
/// </summary>
public sealed class FollowUpWorkListService
{
    private readonly IFollowUpQueries _queries;
    private readonly IClock _clock;

    public FollowUpWorkListService(IFollowUpQueries queries, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(clock);
        _queries = queries;
        _clock = clock;
    }

    public async Task<FollowUpWorkListResult> GetWorkListAsync(
        FollowUpWorkListFilter filter, CancellationToken cancellationToken)
    {
        // Rejects integer values cast to the enum before any query runs.
        if (!Enum.IsDefined(filter))
        {
            throw new ArgumentOutOfRangeException(nameof(filter), filter, "Unbekannter Filter.");
        }

        var now = _clock.UtcNow;
        // One clock reading yields one local day, so every item is compared against the same day.
        var today = _clock.ToLocalDate(now);

        // Erledigte Punkte werden nur für „Erledigt" und „Alle" gebraucht.
        var includeCompleted = filter is FollowUpWorkListFilter.Done or FollowUpWorkListFilter.All;
        var records = await _queries.GetFollowUpsAsync(includeCompleted, cancellationToken)
            .ConfigureAwait(false);

        var items = records.Select(r => ToItem(r, today)).ToList();
        var selected = items.Where(i => Matches(i, filter));

        return new FollowUpWorkListResult(
            today,
            Sort(selected),
            OverdueCount: items.Count(i => i.DueState == FollowUpDueState.Overdue),
            TodayCount: items.Count(i => i.DueState == FollowUpDueState.Today),
            UpcomingCount: items.Count(i => i.DueState == FollowUpDueState.Upcoming));
    }

    /// <summary>
    /// Open matches all three calendar states at once; Done matches any status other than Open.
    /// </summary>
    internal static bool Matches(FollowUpWorkItem item, FollowUpWorkListFilter filter) => filter switch
    {
        FollowUpWorkListFilter.Open => item.IsOpen,
        FollowUpWorkListFilter.Overdue => item.DueState == FollowUpDueState.Overdue,
        FollowUpWorkListFilter.Today => item.DueState == FollowUpDueState.Today,
        FollowUpWorkListFilter.Upcoming => item.DueState == FollowUpDueState.Upcoming,
        FollowUpWorkListFilter.Done => !item.IsOpen,
        FollowUpWorkListFilter.All => true,
        _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Unbekannter Filter."),
    };

    /// <summary>
    /// Orders by due state in enum order (Overdue, Today, Upcoming, Done). Open items then go
    /// earliest due date first, for example due day 100 before day 102. Completed items share the
    /// key 0 and go most recently completed first. Customer name is compared case-insensitively,
    /// then ordinally to settle case-only ties, and the ids make the order fully deterministic.
    /// </summary>
    internal static IReadOnlyList<FollowUpWorkItem> Sort(IEnumerable<FollowUpWorkItem> items) =>
        items
            .OrderBy(i => i.DueState)
            .ThenBy(i => i.IsOpen ? i.DueDate.DayNumber : 0)
            .ThenByDescending(i => i.IsOpen ? DateTimeOffset.MinValue : i.CompletedAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.CustomerName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.CustomerName, StringComparer.Ordinal)
            .ThenBy(i => i.InvoiceNumber, StringComparer.Ordinal)
            .ThenBy(i => i.ReceivableCaseId)
            .ThenBy(i => i.FollowUpId)
            .ToList();

    private FollowUpWorkItem ToItem(FollowUpWorkListRecord record, DateOnly today)
    {
        // A non-open status gives Done whatever the date; otherwise a due date one day before
        // today gives Overdue, today gives Today, and later gives Upcoming.
        var dueState = record.Status != Domain.Receivables.FollowUpStatus.Open
            ? FollowUpDueState.Done
            : record.DueDate < today
                ? FollowUpDueState.Overdue
                : record.DueDate == today
                    ? FollowUpDueState.Today
                    : FollowUpDueState.Upcoming;

        // The completion date is the clock's local date of the completion time, or null if there
        // is none.
        return new FollowUpWorkItem(
            record.FollowUpId,
            record.ReceivableCaseId,
            record.Reason,
            record.Status,
            record.DueDate,
            dueState,
            record.CompletedAtUtc,
            record.CompletedAtUtc is { } at ? _clock.ToLocalDate(at) : null,
            record.CustomerName,
            record.InvoiceNumber,
            record.OpenAmount,
            record.InvoiceStatus,
            record.CaseStatus);
    }
}

public sealed record FollowUpWorkListResult(
    DateOnly Today,
    IReadOnlyList<FollowUpWorkItem> Items,
    int OverdueCount,
    int TodayCount,
    int UpcomingCount)
{
    /// <summary>
    /// Done items are never in the three counters, so this counts only open items.
    /// </summary>
    public int OpenCount => OverdueCount + TodayCount + UpcomingCount;
}

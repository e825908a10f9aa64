/*
 * Builds the receivables work queue for the clock's local date: loads every case record, turns
 * each into a work item with a proposal, then keeps only items matching the filter and sorts them.
 * The result carries the date used and the pre-filter count.
 */
using TorroLix.Application.Common.Time;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Der Arbeitsvorrat der Forderungen.
/// </summary>
public sealed class ReceivableWorkQueueService
{
    private readonly IReceivableQueries _queries;
    private readonly IClock _clock;
    private readonly WorkflowSettings _settings;

    public ReceivableWorkQueueService(
        IReceivableQueries queries, IClock clock, WorkflowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(settings);
        _queries = queries;
        _clock = clock;
        _settings = settings;
    }

    /// <summary>
    /// Lädt alle Vorgänge, berechnet je einen Vorschlag und filtert und
    /// sortiert die Zeilen im Speicher. Der Stichtag ist das lokale Datum
    /// der Uhr.
    /// </summary>
    public async Task<WorkQueueResult> GetWorkQueueAsync(
        WorkQueueFilter filter, CancellationToken cancellationToken)
    {
        // Rejects integer values cast to the enum that name no member, before any query runs.
        if (!Enum.IsDefined(filter))
        {
            throw new ArgumentOutOfRangeException(
                nameof(filter), filter, "Unbekannter Filter.");
        }

        // The clock is read once, so every item is measured against the same date.
        var now = _clock.UtcNow;
        var today = _clock.ToLocalDate(now);
        var records = await _queries
            .GetWorkQueueRecordsAsync(cancellationToken).ConfigureAwait(false);

        // Materialized so the filter and the total count share one set of items.
        var items = records.Select(r => WorkQueueRules.ToWorkItem(r, today, _settings)).ToList();
        var filtered = WorkQueueRules.Sort(
            items.Where(i => WorkQueueRules.Matches(i, filter, today)));
        // TotalCount is items.Count, taken before filtering.
        return new WorkQueueResult(today, filtered, items.Count);
    }
}

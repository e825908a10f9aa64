/*
 * Reads the receivables work queue and the detail of one case; the detail call takes today's date
 * from the caller.
 */
namespace TorroLix.Application.Receivables;

public interface IReceivableQueries
{
    Task<IReadOnlyList<ReceivableWorkQueueRecord>> GetWorkQueueRecordsAsync(CancellationToken cancellationToken);

    Task<ReceivableDetail> GetDetailAsync(
        Guid receivableCaseId,
        DateOnly today,
        CancellationToken cancellationToken);
}

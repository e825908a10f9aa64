/*
 * Read-side queries for communication lists and details; both take the current instant as nowUtc
 * from the caller instead of reading a clock.
 */
namespace TorroLix.Application.Communications;

public interface ICommunicationQueries
{
    Task<IReadOnlyList<CommunicationListItem>> GetListAsync(
        CommunicationFilter filter, DateTimeOffset nowUtc, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the repository lookups, the detail result is not nullable.
    /// </summary>
    Task<CommunicationDetail> GetDetailAsync(
        Guid messageId, DateTimeOffset nowUtc, CancellationToken cancellationToken);
}

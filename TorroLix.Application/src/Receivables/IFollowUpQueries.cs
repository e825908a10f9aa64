/*
 * Returns follow-up records, and includeClosed decides whether closed ones are included.
 */
namespace TorroLix.Application.Receivables;

public interface IFollowUpQueries
{
    Task<IReadOnlyList<FollowUpWorkListRecord>> GetFollowUpsAsync(
        bool includeClosed,
        CancellationToken cancellationToken);
}

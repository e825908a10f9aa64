/*
 * Counts logged problems since a UTC instant; unlike most contracts here, the call is synchronous.
 */
namespace TorroLix.Application.Maintenance;

public interface ILogSummaryReader
{
    IReadOnlyList<LogProblemCount> ReadProblemCounts(DateTimeOffset sinceUtc);
}

/*
 * Exposes the current UTC instant and the local time zone as one injectable time source.
 */
namespace TorroLix.Application.Common.Time;

public interface IClock
{
    DateTimeOffset UtcNow { get; }

    TimeZoneInfo LocalTimeZone { get; }
}

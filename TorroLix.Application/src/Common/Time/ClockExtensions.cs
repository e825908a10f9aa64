/*
 * Date helpers over IClock that convert between UTC instants and calendar days in the clock's
 * local time zone.
 */
namespace TorroLix.Application.Common.Time;

public static class ClockExtensions
{
    public static DateOnly GetLocalToday(this IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);

        return clock.ToLocalDate(clock.UtcNow);
    }

    public static DateOnly ToLocalDate(this IClock clock, DateTimeOffset pointInTime)
    {
        ArgumentNullException.ThrowIfNull(clock);

        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(pointInTime, clock.LocalTimeZone).DateTime);
    }

    public static DateTimeOffset GetLocalDayStartUtc(this IClock clock, DateOnly localDate)
    {
        ArgumentNullException.ThrowIfNull(clock);

        var timeZone = clock.LocalTimeZone;
        var localStart = localDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);

        // If local midnight falls into a skipped daylight-saving gap, this steps forward a minute
        // at a time to the first valid local time; where clocks jump from 00:00 to 01:00, the day
        // starts at 01:00 local time.
        while (timeZone.IsInvalidTime(localStart))
        {
            localStart = localStart.AddMinutes(1);
        }

        return new DateTimeOffset(localStart, timeZone.GetUtcOffset(localStart)).ToUniversalTime();
    }
}

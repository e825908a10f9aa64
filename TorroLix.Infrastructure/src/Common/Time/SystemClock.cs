/*
 * Exposes the current UTC time and the local time zone of an injected TimeProvider through IClock.
 * Construction throws when the provider is null.
 */
using TorroLix.Application.Common.Time;

namespace TorroLix.Infrastructure.Common.Time;

/// <summary>Kapselt .NET-Zeitquellen hinter der zentralen Clock-Abstraktion (UTC plus Ortszeit).</summary>
internal sealed class SystemClock(TimeProvider timeProvider) : IClock
{
    private readonly TimeProvider _timeProvider =
        timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));

    public DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    public TimeZoneInfo LocalTimeZone => _timeProvider.LocalTimeZone;
}

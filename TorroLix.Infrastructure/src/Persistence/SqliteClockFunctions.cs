/*
 * Hooks into EF Core connection opening and registers two SQL functions on each opened
 * SqliteConnection; other connection types are left as they are. Both functions delegate to the
 * injected IClock, so SQL computes local calendar days the same way .NET code does.
 * torrolix_local_date turns UTC ticks into a "yyyy-MM-dd" local date.
 * torrolix_local_day_start_ticks turns such a date back into the UTC ticks of that day's first
 * moment.
 */
using System.Globalization;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TorroLix.Application.Common.Time;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// Registriert dieselben Tageskalender-Regeln in SQL wie <see cref="IClock"/> in .NET.
/// </summary>
internal sealed class SqliteClockFunctions : DbConnectionInterceptor
{
    public const string LocalDateFunction = "torrolix_local_date";
    public const string LocalDayStartTicksFunction = "torrolix_local_day_start_ticks";

    private readonly IClock _clock;

    public SqliteClockFunctions(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>
    /// Registration repeats on every open because SQLite functions belong to a single connection.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        Register(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        // Same registration as the synchronous path; it runs before the base call.
        Register(connection);
        return base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    /// <summary>Lokaler Kalendertag eines UTC-Zeitstempels im Format JJJJ-MM-TT.</summary>
    internal string? ToLocalDate(long? utcTicks) => utcTicks is { } ticks
        ? _clock.ToLocalDate(new DateTimeOffset(ticks, TimeSpan.Zero)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : null;

    /// <summary>UTC-Zeitstempel des ersten Moments eines JJJJ-MM-TT-Kalendertags.</summary>
    internal long? ToLocalDayStartTicks(string? date) => date is not null
        ? _clock.GetLocalDayStartUtc(DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).UtcTicks
        : null;

    /// <summary>
    /// In both functions a null argument gives a null result, and a date string not in "yyyy-MM-dd"
    /// form makes ParseExact throw. isDeterministic declares that equal inputs always give equal
    /// outputs.
    /// </summary>
    private void Register(DbConnection connection)
    {
        if (connection is SqliteConnection sqliteConnection)
        {
            sqliteConnection.CreateFunction<long?, string?>(
                LocalDateFunction, ToLocalDate, isDeterministic: true);
            sqliteConnection.CreateFunction<string?, long?>(
                LocalDayStartTicksFunction, ToLocalDayStartTicks, isDeterministic: true);
        }
    }
}

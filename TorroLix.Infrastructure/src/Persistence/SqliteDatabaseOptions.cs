/*
 * Builds the SQLite connection string and wires it into EF Core options, together with a replaced
 * migrations SQL generator and clock-based SQL functions.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Common.Time;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Infrastructure.Persistence;

internal static class SqliteDatabaseOptions
{
    /// <summary>
    /// Foreign-key enforcement is switched on for every connection opened with this string.
    /// </summary>
    public static string CreateConnectionString(string databaseFilePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFilePath,
            // Erstellung einer bislang fehlenden Datei ausdrücklich zulassen (Standardverhalten).
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            // Kein Verbindungspool: geschlossene Verbindungen geben die Datenbankdatei sofort frei.
            Pooling = false,
        };

        // The result is the text form of the builder, ready to pass to UseSqlite.
        return builder.ToString();
    }

    /// <summary>
    /// Replaces EF's migrations SQL generator with SqliteRebuildMigrationsSqlGenerator and adds a
    /// SqliteClockFunctions interceptor that uses the given clock.
    /// </summary>
    public static void Configure(DbContextOptionsBuilder options, ApplicationDataLocations locations, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(clock);

        options
            .UseSqlite(CreateConnectionString(locations.DatabaseFilePath))
            .ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator, SqliteRebuildMigrationsSqlGenerator>()
            .AddInterceptors(new SqliteClockFunctions(clock));
    }
}

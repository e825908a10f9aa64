using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Startup;

namespace TorroLix.Infrastructure.Persistence;

internal sealed partial class SqliteDatabaseInitializer
{
    /// <summary>
    /// These are the SQLite primary result codes SQLITE_BUSY and SQLITE_LOCKED, compared with
    /// SqliteErrorCode.
    /// </summary>
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;

    /// <summary>
    /// Runs under the startup lock: an existing file is checked first (not read-only, quick check,
    /// a TorroLix schema, writable), then pending migrations are applied, with a verified backup
    /// before and a stale migration lock released.
    /// </summary>
    private async Task InitializeExclusiveAsync(CancellationToken cancellationToken)
    {
        // This is read before any connection is opened, because opening one may create the file. A
        // new database would then be checked as if it existed.
        var existed = File.Exists(_locations.DatabaseFilePath);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        if (existed)
        {
            EnsureDatabaseFileIsNotReadOnly();
            await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                CheckExistingDatabase((SqliteConnection)context.Database.GetDbConnection());
            }
            finally
            {
                // The connection is closed even when the check throws, so migration does not start
                // with this connection held open.
                await context.Database.CloseConnectionAsync().ConfigureAwait(false);
            }
        }

        try
        {
            await MigrateIfNeededAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode is SqliteBusy or SqliteLocked)
        {
            // This catch must stay before the general one, whose filter also matches
            // SqliteException.
            throw new DatabaseInitializationException(
                DatabaseInitializationFailure.DatabaseBusy, "Die lokale Datenbank ist von einem anderen Programm gesperrt.", exception);
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Die Datenbankmigration ist fehlgeschlagen.");
            throw new DatabaseInitializationException(
                DatabaseInitializationFailure.MigrationFailed, "Die lokale Datenbank konnte nicht aktualisiert werden.", exception);
        }
    }

    private void CheckExistingDatabase(SqliteConnection connection)
    {
        try
        {
            if (!PassesQuickCheck(connection))
            {
                _logger.LogError("Die Integritätsprüfung der lokalen Datenbank ist fehlgeschlagen.");
                throw new DatabaseInitializationException(
                    DatabaseInitializationFailure.DatabaseDamaged, "Die lokale Datenbank ist beschädigt.", null);
            }

            // User tables without a migration history are not a TorroLix database.
            if (HasUserTables(connection) && !HasMigrationHistory(connection))
            {
                _logger.LogError("Die vorhandene Datenbankdatei enthält kein TorroLix-Schema.");
                throw new DatabaseInitializationException(
                    DatabaseInitializationFailure.UnrecognizedDatabase, "Die vorhandene Datenbankdatei stammt nicht von TorroLix.", null);
            }

            // Writability is tested only after the file is known to be intact and to hold a
            // TorroLix schema.
            EnsureWritable(connection);
        }
        catch (SqliteException exception)
        {
            // A DatabaseInitializationException thrown above is not a SqliteException and passes
            // through unchanged. Codes the switch does not name map to DatabaseDamaged.
            _logger.LogError(exception, "Die vorhandene Datenbankdatei kann nicht verwendet werden.");
            throw new DatabaseInitializationException(
                exception.SqliteErrorCode switch
                {
                    SqliteNotADatabase => DatabaseInitializationFailure.UnrecognizedDatabase,
                    SqliteBusy or SqliteLocked => DatabaseInitializationFailure.DatabaseBusy,
                    SqliteIoError or SqliteFull or SqliteCantOpen => DatabaseInitializationFailure.StorageUnavailable,
                    SqliteCorrupt or _ => DatabaseInitializationFailure.DatabaseDamaged
                },
                "Die vorhandene Datenbankdatei kann nicht verwendet werden.",
                exception);
        }
    }
}

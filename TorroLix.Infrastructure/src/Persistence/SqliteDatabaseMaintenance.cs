/*
 * Runs manual backups and reads status facts for the local SQLite database.
 * CreateManualBackupAsync makes sure the backup folder exists, writes a verified backup labelled
 * "manuell" through a short-lived context, and removes partial backup files older than one day. It
 * then reports the backup's path, size, timestamp and last migration. Expected storage and SQLite
 * errors become DatabaseBackupException with one fixed message. GetFactsAsync gathers migration
 * counts, file sizes, folder paths and backup counts without any error mapping.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Maintenance;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// Manuelle Sicherung und Faktenlesung der lokalen SQLite-Datenbank. Nutzt denselben
/// konsistenten Backup-Vorgang wie die Migrationssicherung.
/// </summary>
internal sealed class SqliteDatabaseMaintenance : IDatabaseMaintenance
{
    /// <summary>
    /// Every wrapped failure uses this same text, so the underlying exception is found only in the
    /// inner exception and the log.
    /// </summary>
    private const string BackupFailedMessage =
        "Die Datensicherung konnte nicht erstellt oder nicht geprüft werden. Es wurde keine unvollständige "
        + "Sicherung hinterlassen. Bitte prüfen Sie den freien Speicherplatz und die Zugriffsrechte auf den Sicherungsordner.";

    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;
    private readonly ApplicationDataLocations _locations;
    private readonly IClock _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<SqliteDatabaseMaintenance> _logger;

    public SqliteDatabaseMaintenance(
        IDbContextFactory<TorroLixDbContext> contextFactory,
        ApplicationDataLocations locations,
        IClock clock,
        Microsoft.Extensions.Logging.ILogger<SqliteDatabaseMaintenance> logger)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _contextFactory = contextFactory;
        _locations = locations;
        _clock = clock;
        _logger = logger;
    }

    public async Task<DatabaseBackupInfo> CreateManualBackupAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once before any file-system work. After this point only the
        // async calls observe the token.
        cancellationToken.ThrowIfCancellationRequested();
        // The one timestamp names the backup, sets the age limit for partial-file cleanup and
        // becomes the returned CreatedAt, so all three agree.
        var createdAt = _clock.UtcNow;

        try
        {
            Directory.CreateDirectory(_locations.BackupsDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Der Sicherungsordner ist nicht verfügbar.");
            throw new DatabaseBackupException(BackupFailedMessage, exception);
        }

        string backupPath;
        string lastMigration;
        try
        {
            // Creating the context inside the try means SqliteException and
            // InvalidOperationException from creating or opening it are also wrapped. The await
            // using disposes the context after the connection is closed.
            var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await using var contextScope = context.ConfigureAwait(false);
            await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = SqliteBackup.WriteVerifiedBackup(
                    (SqliteConnection)context.Database.GetDbConnection(),
                    _locations.BackupsDirectory,
                    createdAt,
                    "manuell");
                backupPath = result.BackupPath;
                lastMigration = result.LastMigration;
            }
            finally
            {
                await context.Database.CloseConnectionAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(exception, "Die manuelle Datensicherung ist fehlgeschlagen.");
            throw new DatabaseBackupException(BackupFailedMessage, exception);
        }

        // Bereinigung von Vorgänger-Teildateien ist Ergebnispflege, kein Misserfolgsgrund.
        try
        {
            // Uses createdAt as "now", so files older than one day before this backup are removed.
            // Failing to remove them only logs a warning and does not fail the backup.
            SqliteBackup.DeleteStalePartialFiles(_locations.BackupsDirectory, createdAt, TimeSpan.FromDays(1));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Verwaiste temporäre Sicherungsdateien konnten nicht entfernt werden ({ExceptionType}).", exception.GetType().Name);
        }

        // The size is read from the finished file on disk after the backup succeeded. If the file
        // had since vanished, reading Length would throw.
        var backupInfo = new System.IO.FileInfo(backupPath);
        return new DatabaseBackupInfo(backupPath, backupInfo.Length, createdAt, lastMigration);
    }

    public async Task<DatabaseFacts> GetFactsAsync(CancellationToken cancellationToken)
    {
        // Each call creates and disposes its own context. Exceptions from EF or the file system
        // reach the caller unchanged.
        var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var contextScope = context.ConfigureAwait(false);
        var applied = System.Linq.Enumerable.ToList(await context.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false));
        var total = System.Linq.Enumerable.Count(context.Database.GetMigrations());
        // When the database file does not exist yet, its reported size is 0 rather than an
        // exception.
        var databaseInfo = new FileInfo(_locations.DatabaseFilePath);
        var (backupCount, partialCount) = SqliteBackup.CountBackups(_locations.BackupsDirectory);

        // The last applied migration is the final entry of the returned list, or null when none
        // has been applied.
        return new DatabaseFacts(
            applied.Count == 0 ? null : applied[applied.Count - 1],
            applied.Count,
            total,
            databaseInfo.Exists ? databaseInfo.Length : 0L,
            _locations.DataDirectory,
            _locations.BackupsDirectory,
            _locations.LogsDirectory,
            backupCount,
            partialCount);
    }
}

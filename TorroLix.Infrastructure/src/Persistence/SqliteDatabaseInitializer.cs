/*
 * Prepares the local SQLite database at startup. InitializeAsync creates the data folder, takes a
 * process-wide lock file so that only one instance prepares the database at a time, and then runs
 * InitializeExclusiveAsync while holding it. The other members are the steps for that phase. Some
 * check the open connection: integrity check, write probe, and table inventory through
 * sqlite_master. Others handle migration: reject a database newer than the program, back it up,
 * clear a leftover EF migration lock and migrate. Storage problems become
 * DatabaseInitializationException with a failure kind, and the lock is released when
 * InitializeAsync returns or throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Startup;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Infrastructure.Persistence;

internal sealed partial class SqliteDatabaseInitializer : IDatabaseInitializer
{
    // Stabile numerische Ursachen (siehe sqlite3.h).
    private const int SqliteReadOnly = 8;
    private const int SqliteIoError = 10;
    private const int SqliteCorrupt = 11;
    private const int SqliteFull = 13;
    private const int SqliteCantOpen = 14;
    private const int SqliteNotADatabase = 26;

    // HRESULT-Codes für Datei-Sperrkonflikte unter Windows.
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// The file is created in DataDirectory by AcquireStartupLockAsync. The shown code never writes
    /// to it; the exclusive handle on it is the lock.
    /// </summary>
    internal const string StartupLockFileName = "torrolix.db.startup.lock";

    private const string EfMigrationsLockTable = "__EFMigrationsLock";

    // EF-interne Tabellen zählen nicht als „Benutzerdaten" einer bestehenden Datenbank.
    private static readonly string[] EfInternalTables = ["__EFMigrationsHistory", "__EFMigrationsLock"];

    // Obergrenze für die Wartezeit auf eine parallel startende Instanz; bewusst knapp gehalten,
    // Doppelstarts sollen standardmäßig auf die Einzelinstanz-Logik treffen, nicht hier.
    internal TimeSpan StartupLockTimeout { get; set; } = TimeSpan.FromMinutes(2);
    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;
    private readonly ApplicationDataLocations _locations;
    /// <summary>
    /// The clock supplies the timestamp used to name each backup and the reference time for the
    /// one-day age limit on leftover partial backup files.
    /// </summary>
    private readonly IClock _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<SqliteDatabaseInitializer> _logger;

    public SqliteDatabaseInitializer(
        IDbContextFactory<TorroLixDbContext> contextFactory,
        ApplicationDataLocations locations,
        IClock clock,
        Microsoft.Extensions.Logging.ILogger<SqliteDatabaseInitializer> logger)
    {
        // A missing dependency throws here, when the object is built, and not later in the middle
        // of startup.
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _contextFactory = contextFactory;
        _locations = locations;
        _clock = clock;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The folder must exist before the lock file can be created inside it. A failure here ends
        // as StorageUnavailable, before any lock is taken.
        EnsureDataDirectory();

        // Verhindert, dass Sicherung und Migration zweier gleichzeitig startender Instanzen
        // aufeinandertreffen, und verschafft dem EF-Migrationslock selbst exklusive Sicherheit
        // Der Lock gilt nur für den Initialisierungsstart, nicht dauerhaft.
        await using var _ = (await AcquireStartupLockAsync(cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);

        // This runs only once the lock is held. The await using above disposes the FileStream when
        // this method exits, including on an exception, and that frees the lock for a waiting
        // instance.
        await InitializeExclusiveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The connection is opened explicitly so that WriteVerifiedBackup receives an open
    /// SqliteConnection owned by the context. The finally closes it again even when the backup
    /// throws.
    /// </summary>
    internal async Task<string> CreateBackupAsync(TorroLixDbContext context, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_locations.BackupsDirectory);

        string backupPath;
        try
        {
            await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = SqliteBackup.WriteVerifiedBackup(
                    (SqliteConnection)context.Database.GetDbConnection(),
                    _locations.BackupsDirectory,
                    _clock.UtcNow,
                    "vor-migration");
                backupPath = result.BackupPath;
            }
            finally
            {
                await context.Database.CloseConnectionAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Das Betriebssystem-Dateisystem steht zwischen den Zeilen: Laufwerk weg, Rechte
            // gekippt, Sperrung. Nichts migrieren, wenn die Sicherung fehlschlug.
            _logger.LogError(exception, "Die Datenbanksicherung vor der Migration ist fehlgeschlagen; es wird nicht migriert.");
            // The original exception is rethrown unchanged after logging, so a caller such as
            // MigrateIfNeededAsync stops before MigrateAsync runs.
            throw;
        }

        _logger.LogInformation("Datenbanksicherung vor Migration erstellt und geprüft.");
        // Pruning runs only after a successful, verified backup and gets the new backup's path.
        // Its own failures are handled inside and do not change the returned path.
        PruneBackups(backupPath);
        return backupPath;
    }

    /// <summary>
    /// Passes a count of 10 and the current backup to PruneAutomaticBackups, then removes partial
    /// files older than one day measured from _clock.UtcNow. Only IOException and
    /// UnauthorizedAccessException are downgraded to a warning that names the exception type; other
    /// exceptions propagate.
    /// </summary>
    private void PruneBackups(string currentBackup)
    {
        // Das Prüfkriterium ist an der schon erzeugten Sicherung erfüllt; ein fehlgeschlagenes
        // Aufräumen macht den Start nicht ungültig.
        try
        {
            var removed = SqliteBackup.PruneAutomaticBackups(
                _locations.BackupsDirectory, 10, currentBackup);
            if (removed.Count > 0)
            {
                _logger.LogInformation("{Count} ältere automatische Sicherung(en) entfernt (Aufbewahrung).", removed.Count);
            }

            SqliteBackup.DeleteStalePartialFiles(_locations.BackupsDirectory, _clock.UtcNow, TimeSpan.FromDays(1));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Ältere automatische Sicherungen konnten nicht entfernt werden ({ExceptionType}).", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Vergibt eine exklusive Sperrdatei im selben Datenordner, bevor Sicherung, Migration
    /// und EF-Migrationslock starten.
    /// </summary>
    private async Task<FileStream> AcquireStartupLockAsync(CancellationToken cancellationToken)
    {
        // The lock lives in the same folder as the database, so every instance that uses these
        // locations contends for the same file.
        var lockPath = Path.Combine(_locations.DataDirectory, StartupLockFileName);
        // Measures the total time spent waiting across all retries. It starts before the first
        // attempt, so the first failure already counts toward the timeout.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        var waiting = false;

        while (true)
        {
            try
            {
                // FileShare.None makes any further open of this file fail with a sharing violation
                // while this handle exists. OpenOrCreate creates the file on first use and leaves
                // it in place afterwards. The caller owns the returned stream and must dispose it.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when (exception.HResult is ErrorSharingViolation or ErrorLockViolation)
            {
                // The timeout is only checked after a failed attempt. With the default of 2
                // minutes and a 250 ms pause, that is about 120 / 0.25 = 480 retries before
                // DatabaseBusy is thrown.
                if (waited.Elapsed >= StartupLockTimeout)
                {
                    _logger.LogError(
                        "Die Datenbank wird seit {Seconds} s von einer anderen Instanz vorbereitet; Start abgebrochen.",
                        (int)waited.Elapsed.TotalSeconds);
                    throw new DatabaseInitializationException(
                        DatabaseInitializationFailure.DatabaseBusy,
                        "Die lokale Datenbank wird gerade von einer anderen TorroLix-Instanz vorbereitet.", exception);
                }

                // Logs the wait only once per acquisition, not on every 250 ms retry.
                if (!waiting)
                {
                    _logger.LogInformation("Eine andere TorroLix-Instanz bereitet die Datenbank vor; es wird gewartet.");
                    waiting = true;
                }

                // Parallele Instanzen sind nicht applikationsisoliert: die Datei ist verlässlich
                // prozessgeteilt, daher genügt eine kurze Anfrageschleife statt Exponential-Backoff.
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Reached for I/O or access errors that are not sharing or lock violations, such
                // as a folder that cannot be written. These are not retried and fail at once as
                // StorageUnavailable. Cancellation of the delay is not caught by either filter and
                // propagates.
                _logger.LogError(exception, "Die Sperrdatei der Datenbankvorbereitung ist nicht verfügbar.");
                throw new DatabaseInitializationException(
                    DatabaseInitializationFailure.StorageUnavailable,
                    "Der lokale Datenordner ist nicht beschreibbar.", exception);
            }
        }
    }

    /// <summary>
    /// Ein von einem abgestürzten älteren Build hinterlassener Migrationslock würde jeden Start
    /// blockieren. Der EF-Migrationshistorientabelle wird dabei nichts hinzugefügt und nichts aufgeräumt.
    /// </summary>
    private async Task ReleaseStaleMigrationLockAsync(TorroLixDbContext context, CancellationToken cancellationToken)
    {
        // Opens the connection explicitly so the raw SqliteConnection can be used. The finally
        // closes it on every path, including the early return.
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = (SqliteConnection)context.Database.GetDbConnection();
            // The existence check comes first because a DELETE on a missing table would throw. A
            // database that never had the lock table is left untouched.
            var exists = CountTables(connection, "name = '__EFMigrationsLock'");
            if (exists == 0)
            {
                return;
            }

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM \"__EFMigrationsLock\";";
            // Deletes every row regardless of its content. ExecuteNonQuery returns the number of
            // removed rows, and the warning is logged only when that number is above zero.
            var removed = command.ExecuteNonQuery();
            if (removed > 0)
            {
                _logger.LogWarning("Verwaiste Migrationssperre entfernt ({Count}).", removed);
            }
        }
        finally
        {
            await context.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }

    private static bool PassesQuickCheck(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        using var reader = command.ExecuteReader();
        var results = new List<string>();
        while (reader.Read())
        {
            results.Add(reader.GetString(0));
        }

        return results.Count == 1 && results[0] == "ok";
    }

    /// <summary>
    /// SQLite öffnet schreibgeschützte oder gesperrte Dateien ohne Fehler; das zeigt sich erst
    /// beim ersten Schreibbefehl. Die Probe wird zurückgerollt und hinterlässt nichts.
    /// </summary>
    private static void EnsureWritable(SqliteConnection connection)
    {
        // Eine Probetabelle innerhalb einer Transaktion anlegen und sofort zurückrollen.
        using var transaction = connection.BeginTransaction();
        // The command must be bound to the transaction explicitly, because Microsoft.Data.Sqlite
        // rejects a command run without it while a transaction is open on the connection.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "CREATE TABLE \"__TorroLixWriteProbe\" (\"Id\" INTEGER);";
        // On a read-only or locked file this throws SqliteException, which propagates to the
        // caller. If it throws, disposing the transaction still rolls it back.
        command.ExecuteNonQuery();
        // The rollback removes the probe table, so a successful check leaves the schema unchanged.
        transaction.Rollback();
    }

    /// <summary>
    /// Looks only for the EF history table by name. Its rows are not read here.
    /// </summary>
    private static bool HasMigrationHistory(SqliteConnection connection)
    {
        return CountTables(connection, "name = '__EFMigrationsHistory'") > 0;
    }

    private static bool HasUserTables(SqliteConnection connection)
    {
        // The backslash escape is needed because _ is a LIKE wildcard. The built condition reads:
        // name NOT LIKE 'sqlite\_%' ESCAPE '\' AND name NOT IN ('__EFMigrationsHistory',
        // '__EFMigrationsLock').
        var condition = "name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND name NOT IN ("
                        + string.Join(", ", System.Linq.Enumerable.Select(EfInternalTables, t => "'" + t + "'")) + ")";
        return CountTables(connection, condition) > 0;
    }

    /// <summary>
    /// The condition is pasted into the SQL text as it is. Within this class it is only ever built
    /// from constant strings.
    /// </summary>
    private static long CountTables(SqliteConnection connection, string condition)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND " + condition + ";";
        // SQLite returns COUNT(*) as an Int64, so the cast to long matches. The ?? 0L covers a
        // null result.
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    private async Task MigrateIfNeededAsync(TorroLixDbContext context, CancellationToken cancellationToken)
    {
        // Reads the migration IDs recorded in the database's history table.
        var applied = System.Linq.Enumerable.ToList(await context.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false));
        var known = System.Linq.Enumerable.ToHashSet(context.Database.GetMigrations(), System.StringComparer.Ordinal);
        // Any recorded ID that this assembly does not define means a newer program wrote the
        // schema. The check throws before any backup or change is made. IDs are compared
        // ordinally, so case differences count as unknown.
        if (applied.Exists(migration => !known.Contains(migration)))
        {
            _logger.LogError("Die Datenbank enthält Migrationen, die dieser Programmversion unbekannt sind.");
            throw new DatabaseInitializationException(
                DatabaseInitializationFailure.DatabaseNewerThanApplication,
                "Die lokale Datenbank wurde mit einer neueren Programmversion erstellt.", null);
        }

        var pending = System.Linq.Enumerable.ToList(await context.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false));
        // When nothing is pending, the method returns before any backup, lock cleanup or
        // migration.
        if (pending.Count == 0)
        {
            _logger.LogInformation("Datenbankschema ist aktuell ({AppliedCount} Migrationen).", applied.Count);
            return;
        }

        // Sicherung vor der Migration: nur, wenn bereits angewendete Migrationen vorliegen.
        // Bei einer neuen Datei existieren keine nutzdatenhaltigen Stände, die erhalten werden müssten.
        if (applied.Count > 0)
        {
            await CreateBackupAsync(context, cancellationToken).ConfigureAwait(false);
        }

        // This must run before MigrateAsync, which would otherwise wait on a leftover lock row.
        // Because it comes after the backup, the backup still contains any such row.
        await ReleaseStaleMigrationLockAsync(context, cancellationToken).ConfigureAwait(false);
        await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        // pending.Count was taken before migrating, so it reports how many migrations were applied
        // in this run.
        _logger.LogInformation("{PendingCount} Datenbankmigration(en) angewendet.", pending.Count);
    }

    /// <summary>
    /// File.GetAttributes throws when the file does not exist, so this check is only meaningful
    /// once the database file is present.
    /// </summary>
    private void EnsureDatabaseFileIsNotReadOnly()
    {
        if ((File.GetAttributes(_locations.DatabaseFilePath) & FileAttributes.ReadOnly) != 0)
        {
            _logger.LogError("Die lokale Datenbankdatei ist schreibgeschützt.");
            throw new DatabaseInitializationException(
                DatabaseInitializationFailure.StorageUnavailable, "Die lokale Datenbankdatei ist schreibgeschützt.", null);
        }
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists. This method only fails on I/O
    /// or access errors, which become StorageUnavailable.
    /// </summary>
    private void EnsureDataDirectory()
    {
        try
        {
            Directory.CreateDirectory(_locations.DataDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Der lokale Datenordner konnte nicht angelegt werden.");
            throw new DatabaseInitializationException(
                DatabaseInitializationFailure.StorageUnavailable, "Der lokale Datenordner konnte nicht angelegt werden.", exception);
        }
    }
}

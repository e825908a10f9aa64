/*
 * Writes SQLite database backups into a directory as timestamped files, and checks each copy
 * before it gets its final name. The check covers integrity, the latest migration and the table
 * count against the source. WriteVerifiedBackup reserves a random ".partial" file and fills it
 * through CopyAndVerify. It then moves the file to a name from CreateUniquePath, retrying on
 * collisions, and deletes the partial file on any failure. DeleteStalePartialFiles,
 * PruneAutomaticBackups and CountBackups find files only through the regular expressions at the
 * end, so the name formats built here and those patterns must stay in step.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TorroLix.Infrastructure.Persistence;

internal static partial class SqliteBackup
{
    public const string AutomaticSuffix = "vor-migration";
    public const string ManualSuffix = "manuell";
    public const int AutomaticBackupsToKeep = 10;
    public const string PartialExtension = ".partial";

    public static string CreateUniquePath(string directory, DateTimeOffset utcNow, string suffix)
    {
        // The stamp is 8 date digits, "T", 9 time digits (hours, minutes, seconds, milliseconds)
        // and "Z", exactly what the timestamp group of the name patterns expects.
        string timestamp = utcNow.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        string path = Path.Combine(directory, $"torrolix-{timestamp}-{suffix}.db");
        // The first candidate has no counter; on a clash the counter starts at 2 ("-2-", "-3-",
        // ...), which is why pruning treats a missing counter as 1.
        for (int number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(
                directory,
                $"torrolix-{timestamp}-{number.ToString(CultureInfo.InvariantCulture)}-{suffix}.db");
        }

        return path;
    }

    /// <summary>
    /// Erstellt in einer unverwechselbaren Datei im Zielverzeichnis eine Online-Sicherung, prüft sie und benennt
    /// erst danach den endgültigen Dateinamen. Die Prüfung erfolgt über die Datei selbst, nicht über eine noch nicht
    /// geflushte Backup-Verbindung.
    /// </summary>
    public static (string BackupPath, string LastMigration) WriteVerifiedBackup(
        SqliteConnection source, string directory, DateTimeOffset utcNow, string suffix)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The "N" format gives 32 hex digits, matching PartialFileName so leftovers of failed runs
        // can be found later.
        string temporaryPath = Path.Combine(directory, $"torrolix-{Guid.NewGuid():N}{PartialExtension}");
        try
        {
            // CreateNew lässt einen zufälligen Namen nie eine fremde Datei verdrängen oder löschen.
            using (new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Der exklusive FileStream reserviert den temporären Namen gegen parallele Sicherungsläufe.
            }

            string lastMigration = CopyAndVerify(source, temporaryPath);
            // Each round asks CreateUniquePath again with the same stamp, so a name taken between
            // the existence check and the move is skipped by a higher counter next time; 100
            // rounds bound the loop.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string path = CreateUniquePath(directory, utcNow, suffix);
                try
                {
                    // overwrite: false means an existing backup is never replaced; only an
                    // IOException with the target now present counts as a clash, any other error
                    // goes to the outer catch.
                    File.Move(temporaryPath, path, overwrite: false);
                    return (path, lastMigration);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Ein anderer Sicherungsprozess hat denselben Millisekundenstempel belegt.
                }
            }

            throw new IOException("Für die Datenbanksicherung konnte kein freier Dateiname bestimmt werden.");
        }
        catch
        {
            // Runs on every failure, including a failed verification, and TryDelete swallows its
            // own errors so the original exception is the one rethrown.
            TryDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Only partial files last written before utcNow minus minimumAge are removed, which leaves
    /// files of runs still writing alone; the count excludes files that could not be deleted.
    /// </summary>
    public static int DeleteStalePartialFiles(string directory, DateTimeOffset utcNow, TimeSpan minimumAge)
    {
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        int deleted = 0;
        foreach (string path in Directory.EnumerateFiles(directory, "torrolix-*.partial"))
        {
            // The wildcard also matches names the stricter pattern rejects, such as a different
            // length; those files are not touched.
            if (!PartialFileName().IsMatch(Path.GetFileName(path)))
            {
                continue;
            }

            DateTimeOffset lastWriteUtc = File.GetLastWriteTimeUtc(path);
            if (lastWriteUtc < utcNow - minimumAge && TryDelete(path))
            {
                deleted++;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Copies through SQLite's online backup into a separate connection and verifies by querying
    /// that destination, then returns the migration read from it.
    /// </summary>
    public static string CopyAndVerify(SqliteConnection source, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(source);

        using SqliteConnection destination = new(SqliteDatabaseOptions.CreateConnectionString(destinationPath));
        destination.Open();
        source.BackupDatabase(destination);
        if (!PassesIntegrityCheck(destination))
        {
            throw new InvalidOperationException("Die Datenbanksicherung besteht die Integritätsprüfung nicht.");
        }

        string sourceLastMigration = ReadLastMigration(source);
        string destinationLastMigration = ReadLastMigration(destination);
        // When neither database has a history table both sides are empty strings and still count
        // as equal.
        if (!string.Equals(sourceLastMigration, destinationLastMigration, StringComparison.Ordinal) ||
            CountTables(source) != CountTables(destination))
        {
            throw new InvalidOperationException("Die Datenbanksicherung entspricht nicht dem Stand der Datenbank.");
        }

        return destinationLastMigration;
    }

    public static bool PassesIntegrityCheck(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        using SqliteDataReader reader = command.ExecuteReader();
        var results = new List<string>();
        while (reader.Read())
        {
            results.Add(reader.GetString(0));
        }

        // integrity_check yields one row "ok" for a sound database and rows describing problems
        // otherwise, so the list pattern demands exactly one element equal to "ok".
        return results is ["ok"];
    }

    public static string ReadLastMigration(SqliteConnection connection)
    {
        using SqliteCommand existsCommand = connection.CreateCommand();
        existsCommand.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory';";
        // The "is not > 0" test also treats a null result as a missing table, which yields an
        // empty string.
        if ((long?)existsCommand.ExecuteScalar() is not > 0)
        {
            return string.Empty;
        }

        using SqliteCommand command = connection.CreateCommand();
        // The latest migration is taken to be the greatest MigrationId in the database's text
        // ordering.
        command.CommandText =
            "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\" DESC LIMIT 1;";
        return command.ExecuteScalar() as string ?? string.Empty;
    }

    /// <summary>
    /// Only automatic backups are considered, sorted newest first by timestamp text (fixed width,
    /// so text order is time order), then by counter descending; the paths actually deleted are
    /// returned.
    /// </summary>
    public static IReadOnlyList<string> PruneAutomaticBackups(
        string directory, int keep, string? protectedPath = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(keep);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        List<string> files = Directory.EnumerateFiles(directory, "torrolix-*.db")
            .Select(path => (Path: path, Match: AutomaticBackupName().Match(Path.GetFileName(path))))
            .Where(file => file.Match.Success)
            .OrderByDescending(file => file.Match.Groups["timestamp"].Value, StringComparer.Ordinal)
            .ThenByDescending(file => file.Match.Groups["number"].Success
                ? int.Parse(file.Match.Groups["number"].Value, CultureInfo.InvariantCulture)
                : 1)
            .Select(file => file.Path)
            .ToList();
        string? protectedFullPath = protectedPath is null ? null : Path.GetFullPath(protectedPath);
        // A protected file is never deleted but uses one kept slot: with keep 10 and a protected
        // path, the 9 newest others stay. The list is materialised before TryDelete runs, so
        // deletion happens once per file.
        return files
            .Where(path => protectedFullPath is null ||
                !string.Equals(Path.GetFullPath(path), protectedFullPath, StringComparison.OrdinalIgnoreCase))
            .Skip(protectedFullPath is null ? keep : Math.Max(keep - 1, 0))
            .ToList()
            .Where(TryDelete)
            .ToList();
    }

    /// <summary>
    /// Counts by name pattern alone; files matching neither pattern are ignored.
    /// </summary>
    public static (int Automatic, int Manual) CountBackups(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return (0, 0);
        }

        List<string> names = Directory.EnumerateFiles(directory, "torrolix-*.db")
            .Select(Path.GetFileName)
            .OfType<string>()
            .ToList();
        return (names.Count(name => AutomaticBackupName().IsMatch(name)),
            names.Count(name => ManualBackupName().IsMatch(name)));
    }

    /// <summary>
    /// Only I/O and access errors become false; any other exception still propagates.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Includes every table in sqlite_master, the migration history table among them.
    /// </summary>
    private static long CountTables(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';";
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// The counter may be 1 to 6 digits and matching ignores case.
    /// </summary>
    [GeneratedRegex(@"^torrolix-(?<timestamp>\d{8}T\d{9}Z)(?:-(?<number>\d{1,6}))?-" + AutomaticSuffix +
        @"\.db$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AutomaticBackupName();

    [GeneratedRegex(@"^torrolix-\d{8}T\d{9}Z(?:-\d{1,6})?-" + ManualSuffix + @"\.db$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ManualBackupName();

    [GeneratedRegex(@"^torrolix-[0-9a-f]{32}\.partial$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PartialFileName();
}

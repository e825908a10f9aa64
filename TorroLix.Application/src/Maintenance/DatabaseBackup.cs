namespace TorroLix.Application.Maintenance;

/// <summary>Ein Datensicherungsstand der lokalen Datenbank.</summary>
/// <param name="FilePath">Der Dateipfad der Sicherung.</param>
/// <param name="SizeBytes">Die Dateigröße in Bytes.</param>
/// <param name="CreatedAtUtc">Der Zeitpunkt der Sicherung in UTC.</param>
/// <param name="LastMigration">Die jüngste angewandte Migration zur Zeit der Sicherung.</param>
public sealed record DatabaseBackupInfo(
    string FilePath,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc,
    string LastMigration);

/// <summary>Der Stand der lokalen Datenbank.</summary>
/// <param name="LastMigration">Die jüngste angewandte Migration.</param>
/// <param name="AppliedMigrationCount">Die Zahl der angewandten Migrationen.</param>
/// <param name="KnownMigrationCount">Die Zahl der dem Programm bekannten Migrationen.</param>
/// <param name="DatabaseSizeBytes">Die Größe der Datenbankdatei in Bytes.</param>
/// <param name="DataDirectory">Der Datenordner.</param>
/// <param name="BackupsDirectory">Der Ordner der Sicherungen.</param>
/// <param name="LogsDirectory">Der Ordner der Logdateien.</param>
/// <param name="AutomaticBackupCount">Die Zahl der automatischen Sicherungen.</param>
/// <param name="ManualBackupCount">Die Zahl der manuellen Sicherungen.</param>
public sealed record DatabaseFacts(
    string LastMigration,
    int AppliedMigrationCount,
    int KnownMigrationCount,
    long DatabaseSizeBytes,
    string DataDirectory,
    string BackupsDirectory,
    string LogsDirectory,
    int AutomaticBackupCount,
    int ManualBackupCount);

/// <summary>Eine Datensicherung konnte nicht angelegt oder geprüft werden.</summary>
public sealed class DatabaseBackupException : Exception
{
    /// <summary>
    /// Parameterless constructor for the standard exception pattern; the message comes from the
    /// base class.
    /// </summary>
    public DatabaseBackupException()
    {
    }

    /// <summary>
    /// Use when creating or checking a backup fails without an underlying exception.
    /// </summary>
    public DatabaseBackupException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the original exception, such as an I/O error, as InnerException so its cause and stack
    /// trace stay available.
    /// </summary>
    public DatabaseBackupException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

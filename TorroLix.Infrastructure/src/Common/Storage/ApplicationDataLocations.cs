/*
 * Derives a fixed folder layout for the database, logs, backups, settings and secrets beneath a
 * TorroLix folder in the local application data directory. Instances come only from the two
 * factory methods, which check the base path. Every other path is computed from RootDirectory on
 * each access, so nothing on disk is created or checked here.
 */
namespace TorroLix.Infrastructure.Common.Storage;

/// <summary>
/// Fixes lokale Datenstruktur fuer Datenbank, Protokolle, Sicherungen und geschuetzte Settings
/// unter %LOCALAPPDATA%\TorroLix.
/// </summary>
public sealed class ApplicationDataLocations
{
    public const string DataFolderName = "Data";
    public const string LogsFolderName = "Logs";
    public const string BackupsFolderName = "Backups";
    public const string SettingsFolderName = "Settings";
    public const string SecretsFolderName = "Secrets";
    public const string DatabaseFileName = "torrolix.db";

    // Konstruktor privat halten, damit die fixierte Struktur nie umgangen wird.
    private ApplicationDataLocations(string rootDirectory) => RootDirectory = rootDirectory;

    public string RootDirectory { get; }
    public string DataDirectory => Path.Combine(RootDirectory, DataFolderName);
    public string LogsDirectory => Path.Combine(RootDirectory, LogsFolderName);
    public string BackupsDirectory => Path.Combine(RootDirectory, BackupsFolderName);
    public string SettingsDirectory => Path.Combine(RootDirectory, SettingsFolderName);
    /// <summary>
    /// Secrets nest inside Settings rather than directly under the root.
    /// </summary>
    public string SecretsDirectory => Path.Combine(SettingsDirectory, SecretsFolderName);
    public string DatabaseFilePath => Path.Combine(DataDirectory, DatabaseFileName);

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet. An empty result is
    /// rejected by FromLocalApplicationData.
    /// </summary>
    public static ApplicationDataLocations ForCurrentUser() => FromLocalApplicationData(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));

    public static ApplicationDataLocations FromLocalApplicationData(string localApplicationDataPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationDataPath);
        // A relative base would make every derived path depend on the current working directory,
        // so it is rejected.
        if (!Path.IsPathFullyQualified(localApplicationDataPath))
            throw new ArgumentException(
                "Der LocalApplicationData-Pfad muss absolut sein.", nameof(localApplicationDataPath));
        // Example: a base of C:\Local gives the root C:\Local\TorroLix and the database file
        // C:\Local\TorroLix\Data\torrolix.db.
        return new ApplicationDataLocations(Path.Combine(localApplicationDataPath, "TorroLix"));
    }
}

/*
 * Stores a named import profile bound to one source key, with its mapping and format settings kept
 * as one text. Create validates name and settings. Rename and UpdateSettings change only those two
 * fields, and each returns false without touching UpdatedAtUtc when the normalized value equals
 * the stored one. SourceKey has no way to change after Create.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Imports;

/// <summary>
/// Ein gespeichertes Importprofil: Name, der unveränderliche Quellschlüssel der importierten Daten und
/// die serialisierten Einstellungen (Zuordnung und Format).
/// </summary>
public sealed class ImportProfile
{
    public const int NameMaxLength = 200;
    /// <summary>
    /// Settings may hold up to 65536 characters, checked by Guard.RequiredText.
    /// </summary>
    public const int SettingsMaxLength = 65536;

    private ImportProfile() { }

    public Guid Id { get; private set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// null! only covers the parameterless constructor; Create always assigns a checked, non-null
    /// key.
    /// </summary>
    public SourceKey SourceKey { get; private set; } = null!;

    public string Settings { get; private set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public static ImportProfile Create(string name, SourceKey sourceKey, string settings, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(sourceKey);
        Guard.Utc(nowUtc);

        return new ImportProfile
        {
            Id = Guard.NewId(nowUtc),
            Name = Guard.RequiredText(name, NameMaxLength, "Der Profilname"),
            SourceKey = sourceKey,
            Settings = Guard.RequiredText(settings, SettingsMaxLength, "Die Profileinstellungen"),
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>Benennt das Profil um; gleicher Name wird verworfen.</summary>
    public bool Rename(string name, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var normalized = Guard.RequiredText(name, NameMaxLength, "Der Profilname");
        // Ordinal comparison, so "Bank" versus "bank" counts as a change and updates the
        // timestamp.
        if (string.Equals(normalized, Name, StringComparison.Ordinal))
            return false;

        Name = normalized;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Ersetzt die Einstellungen; gleiche Einstellungen werden verworfen.</summary>
    public bool UpdateSettings(string settings, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var normalized = Guard.RequiredText(settings, SettingsMaxLength, "Die Profileinstellungen");
        // Settings are compared as exact text; equivalent settings written in another order still
        // count as a change.
        if (string.Equals(normalized, Settings, StringComparison.Ordinal))
            return false;

        Settings = normalized;
        UpdatedAtUtc = nowUtc;
        return true;
    }
}

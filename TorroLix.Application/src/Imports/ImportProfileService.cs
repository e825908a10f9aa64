/*
 * Manages named CSV import profiles: listing, reading, creating, renaming, replacing settings and
 * deleting. Each public method opens its own unit of work from the factory, loads what it needs,
 * applies a domain change and saves through SaveAsync, which turns a persistence conflict into an
 * ImportProfileValidationException. Creation validates the settings and checks the trimmed name
 * against all existing profiles. It then derives a source key of the form csv:slug-hex,
 * regenerating it until none of the loaded profiles holds it. Rename and settings updates keep the
 * source key, and deletion is refused while import batches still refer to the profile.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Audit;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Imports.Csv;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports;

/// <summary>
/// Verwaltet wiederverwendbare CSV-Importprofile und leitet aus dem Profilnamen einen eindeutigen,
/// <c>csv:</c>-präfixierten <see cref="SourceKey"/> ab.
/// </summary>
public sealed class ImportProfileService
{
    /// <summary>Präfix für von der Profilverwaltung vergebene Quellschlüssel.</summary>
    public const string CsvSourceKeyPrefix = "csv:";

    /// <summary>Maximale Slug-Länge im Quellschlüssel.</summary>
    private const int SlugMaxLength = 40;

    /// <summary>
    /// Each operation creates a fresh unit of work from this factory, so no persistence state is
    /// kept between calls.
    /// </summary>
    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    /// <summary>
    /// Supplies the UTC timestamps handed to the profile's create, rename and settings-update
    /// calls.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<ImportProfileService> _logger;

    public ImportProfileService(IUnitOfWorkFactory unitOfWorkFactory, IClock clock, ILogger<ImportProfileService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Alle Importprofile, nach Namen sortiert.</summary>
    public async Task<IReadOnlyList<ImportProfileSummary>> GetProfilesAsync(CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        var profiles = await unitOfWork.ImportProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Sorting happens in memory after every profile is loaded and uses the current culture,
        // ignoring case, while the duplicate-name check in EnsureUniqueName compares ordinally,
        // ignoring case.
        return profiles
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ImportProfileSummary(p.Id, p.Name, p.SourceKey.Value))
            .ToList();
    }

    /// <summary>Ein Importprofil mit vollständiger Konfiguration, oder <see langword="null"/> wenn unbekannt.</summary>
    public async Task<ImportProfileDetails?> GetProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        var profile = await unitOfWork.ImportProfiles.GetByIdAsync(profileId, cancellationToken).ConfigureAwait(false);
        // The settings are stored serialized and ToDetails deserializes them; an unknown id yields
        // null instead of an exception.
        return profile is null ? null : ToDetails(profile);
    }

    /// <summary>
    /// Legt ein neues Profil mit abgeleitetem, eindeutigem <see cref="SourceKey"/> an.
    /// Wirft <see cref="ImportProfileValidationException"/>, wenn Name oder Konfiguration ungültig sind.
    /// </summary>
    public async Task<ImportProfileDetails> CreateProfileAsync(string name, CsvImportSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings are validated before any unit of work is opened, so invalid settings fail
        // without touching storage.
        EnsureValid(settings);

        await using var unitOfWork = _unitOfWorkFactory.Create();
        // All profiles are loaded once and serve both the name check and the source-key collision
        // check below.
        var existing = await unitOfWork.ImportProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var trimmedName = EnsureUniqueName(name, existing, exceptId: null);

        SourceKey sourceKey;
        // The random suffix makes a clash unlikely, and the loop retries only against the profiles
        // loaded above. A clash with a profile stored after that load is left to the conflict
        // handling in SaveAsync.
        do
        {
            sourceKey = GenerateSourceKey(trimmedName);
        }
        while (existing.Any(p => p.SourceKey == sourceKey));

        // The profile holds the settings in the serializer's string form, which ToDetails later
        // turns back into CsvImportSettings.
        var serialized = CsvImportSettingsSerializer.Serialize(settings);
        var profile = ImportProfile.Create(trimmedName, sourceKey, serialized, _clock.UtcNow);
        unitOfWork.ImportProfiles.Add(profile);
        await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Importprofil angelegt ({ProfileId}, Quelle {SourceKey}).", profile.Id, profile.SourceKey.Value);
        return ToDetails(profile);
    }

    /// <summary>
    /// Benennt ein Profil um (der <see cref="SourceKey"/> bleibt unverändert — er ist der Bezug zu den importierten Daten).
    /// </summary>
    public async Task RenameProfileAsync(Guid profileId, string newName, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        var existing = await unitOfWork.ImportProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Loading all profiles instead of just the one by id lets the same list serve the
        // duplicate-name check, where exceptId keeps the profile from clashing with its own
        // current name.
        var profile = existing.FirstOrDefault(p => p.Id == profileId)
                      ?? throw new EntityNotFoundException("Das Importprofil wurde nicht gefunden.");
        var trimmedName = EnsureUniqueName(newName, existing, exceptId: profileId);

        // SaveAsync runs only when Rename returns true; otherwise the unit of work is disposed
        // without saving.
        if (profile.Rename(trimmedName, _clock.UtcNow))
        {
            await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Ersetzt die Konfiguration eines Profils; der <see cref="SourceKey"/> bleibt unverändert.</summary>
    public async Task<ImportProfileDetails> UpdateSettingsAsync(Guid profileId, CsvImportSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        EnsureValid(settings);

        await using var unitOfWork = _unitOfWorkFactory.Create();
        var profile = await unitOfWork.ImportProfiles.GetByIdAsync(profileId, cancellationToken).ConfigureAwait(false)
                      ?? throw new EntityNotFoundException("Das Importprofil wurde nicht gefunden.");
        var serialized = CsvImportSettingsSerializer.Serialize(settings);

        // The boolean from UpdateSettings decides whether a save happens; the details are returned
        // either way, built from the profile as it now stands.
        if (profile.UpdateSettings(serialized, _clock.UtcNow))
        {
            await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
        }

        return ToDetails(profile);
    }

    /// <summary>
    /// Löscht ein Profil. Verweigert (<see cref="ImportProfileInUseException"/>), solange noch Importläufe darauf verweisen.
    /// </summary>
    public async Task DeleteProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        var profile = await unitOfWork.ImportProfiles.GetByIdAsync(profileId, cancellationToken).ConfigureAwait(false)
                      ?? throw new EntityNotFoundException("Das Importprofil wurde nicht gefunden.");

        // The batch check comes before Remove, so a profile referenced by any import batch stays
        // in place and the exception is thrown without saving.
        if (await unitOfWork.ImportBatches.ExistsForProfileAsync(profileId, cancellationToken).ConfigureAwait(false))
        {
            throw new ImportProfileInUseException();
        }

        unitOfWork.ImportProfiles.Remove(profile);
        await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Importprofil gelöscht ({ProfileId}).", profileId);
    }

    /// <summary>Quellschlüssel aus Profilname plus Zufallsanteil (<c>csv:&lt;slug&gt;-&lt;hex&gt;</c>).</summary>
    internal static SourceKey GenerateSourceKey(string profileName)
    {
        // 6 Zufallsbytes als Hex (12 Zeichen): der bloße Slug aus dem Namen wäre nicht eindeutig, zwei Profile könnten denselben
        // Quellschlüssel erhalten und fremde Importdaten ändern.
        var suffix = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        // Example: the name Kasse Nord gives slug kasse-nord and a key of csv:kasse-nord- followed
        // by twelve lowercase hex characters; a key is at most 4 + 40 + 1 + 12 = 57 characters
        // long.
        return SourceKey.Create(CsvSourceKeyPrefix + Slug(profileName) + '-' + suffix);
    }

    /// <summary>Slug aus einem Profilnamen: alphanumerisch in Kleinschreibung, Folgen weiterer Zeichen einzeln „-“, begrenzt.</summary>
    internal static string Slug(string value)
    {
        var builder = new StringBuilder();
        // Lowercasing runs before the mapping below, so upper-case Ä, Ö and Ü also reach the
        // umlaut cases.
        var trimmed = value.Trim().ToLower(CultureInfo.InvariantCulture);
        foreach (var c in trimmed)
        {
            // Umlauts and ß become two ASCII letters; every other character that is not an ASCII
            // letter or digit, including other accented letters, becomes a hyphen.
            var mapped = c switch
            {
                'ä' => "ae",
                'ö' => "oe",
                'ü' => "ue",
                'ß' => "ss",
                _ => char.IsAsciiLetterOrDigit(c) ? c.ToString() : "-",
            };
            // A hyphen is dropped at the start and after another hyphen, so runs of separators
            // collapse. Example: Müller & Söhne gives mueller-soehne, since the space after r adds
            // one hyphen and the following & and space are skipped.
            if (mapped == "-" && (builder.Length == 0 || builder[^1] == '-'))
            {
                continue;
            }
            builder.Append(mapped);
        }

        // Only a trailing hyphen can remain here, since a leading one is never appended.
        var slug = builder.ToString().Trim('-');
        if (slug.Length > SlugMaxLength)
        {
            // Cutting at 40 characters can end on a hyphen, which TrimEnd removes, so the slug may
            // come out shorter than 40.
            slug = slug[..SlugMaxLength].TrimEnd('-');
        }

        // A name made only of separators, such as ***, leaves an empty slug and falls back to
        // profil.
        return slug.Length > 0 ? slug : "profil";
    }

    private static void EnsureValid(CsvImportSettings settings)
    {
        // All validator messages go into one exception, so the caller gets every problem at once
        // instead of only the first.
        var errors = ImportMappingValidator.Validate(settings);
        if (errors.Count > 0)
        {
            throw new ImportProfileValidationException(errors);
        }
    }

    /// <summary>Prüft Pflichtangabe und Länge des Profilnamens sowie Duplikate (Groß-/Kleinschreibung ignoriert).</summary>
    private static string EnsureUniqueName(string? name, IReadOnlyList<ImportProfile> profiles, Guid? exceptId)
    {
        // A null name is treated as empty and gets the same message as a blank one, not an
        // ArgumentNullException.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new ImportProfileValidationException("Bitte einen Profilnamen angeben.");
        }
        // The 200-character limit is checked on the trimmed name.
        if (trimmed.Length > 200)
        {
            throw new ImportProfileValidationException("Der Profilname darf höchstens 200 Zeichen lang sein.");
        }
        // With exceptId null, every loaded profile is compared. With an id, that profile's own
        // name is skipped, so renaming to a different casing of the same name passes.
        if (profiles.Any(p => p.Id != exceptId && string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ImportProfileValidationException("Ein Importprofil mit diesem Namen existiert bereits.");
        }
        return trimmed;
    }

    /// <summary>Speichert und übersetzt den UNIQUE-Index auf Profilname oder Quellschlüssel in eine Anwenderbotschaft.</summary>
    private static async Task SaveAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken)
    {
        try
        {
            // Catching the conflict here covers a profile with the same name or key that was
            // stored by another caller between the checks above and this save.
            await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (PersistenceConflictException exception)
        {
            throw new ImportProfileValidationException("Name oder Quellschlüssel des Profils ist bereits vergeben.", exception);
        }
    }

    /// <summary>
    /// The details always carry the settings as read back through the serializer, not the object
    /// the caller passed in.
    /// </summary>
    private static ImportProfileDetails ToDetails(ImportProfile profile)
        => new(profile.Id, profile.Name, profile.SourceKey.Value, CsvImportSettingsSerializer.Deserialize(profile.Settings), profile.UpdatedAtUtc);
}

/*
 * Turns CsvImportSettings into compact JSON and back, checking stored text in two passes.
 * Deserialize first reads only the Version property through ReadVersion, so a newer or unknown
 * schema gets its own message before strict binding is tried; only then is the whole text bound
 * with the shared Options. Every failure, from malformed JSON to a missing version, surfaces as
 * ImportProfileValidationException, with JsonException wrapped by Unreadable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroLix.Application.Imports.Csv;

/// <summary>
/// Liest und schreibt <see cref="CsvImportSettings"/>, das Format der gespeicherten
/// Profiltexte des CSV-Imports. Begrenzt die Schemaversion nach oben ab,
/// damit das Lesen spätere Änderung nicht schweigend wegschneidet;
/// unvollständige oder beschädigte Texte enden mit einer Fehlermeldung,
/// nicht mit Annahmen.
/// </summary>
internal static class CsvImportSettingsSerializer
{
    private const string VersionProperty = "Version";

    /// <summary>
    /// Enums must be stored as names because integer values are refused. Unknown properties, nulls
    /// in non-nullable members and missing required members all make the read fail instead of
    /// falling back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter(null, allowIntegerValues: false) },
        WriteIndented = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>Der Text zu diesen Einstellungen.</summary>
    public static string Serialize(CsvImportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return JsonSerializer.Serialize(settings, Options);
    }

    /// <summary>Die Einstellungen aus einem gespeicherten Text.</summary>
    public static CsvImportSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        var version = ReadVersion(json);

        // With CurrentVersion 1, a stored version 2 gets the "newer version 2" message, while 0 or
        // a negative number passes this check and is caught by the next one.
        if (version > CsvImportSettings.CurrentVersion)
        {
            throw new ImportProfileValidationException(
                [
                    "Die gespeicherte Profilkonfiguration hat die neuere Version "
                    + version.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " und kann mit dieser TorroLix-Version nicht gelesen werden."
                ]);
        }

        if (version != CsvImportSettings.CurrentVersion)
        {
            throw new ImportProfileValidationException(
                ["Die gespeicherte Profilkonfiguration hat eine unbekannte Version."]);
        }

        CsvImportSettings? settings;

        try
        {
            settings = JsonSerializer.Deserialize<CsvImportSettings>(json, Options);
        }
        catch (JsonException exception)
        {
            throw Unreadable(exception);
        }

        return settings ?? throw new ImportProfileValidationException(
            ["Die gespeicherte Profilkonfiguration ist leer."]);
    }

    private static int ReadVersion(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);

            // A non-object root, a missing Version, a string value, or a number that does not fit
            // an int, such as 1.5, all fall through to the missing-version error below; only a
            // parse failure goes to Unreadable.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(VersionProperty, out var property)
                && property.ValueKind == JsonValueKind.Number
                && property.TryGetInt32(out var version))
            {
                return version;
            }
        }
        catch (JsonException exception)
        {
            throw Unreadable(exception);
        }

        throw new ImportProfileValidationException(
            ["Die gespeicherte Profilkonfiguration enthält keine gültige Versionsangabe."]);
    }

    private static ImportProfileValidationException Unreadable(JsonException exception)
    {
        // The JSON path, such as $.Delimiter, is appended only when the exception carries one.
        var position = string.IsNullOrEmpty(exception.Path) ? string.Empty : " (Position " + exception.Path + ")";

        return new ImportProfileValidationException(
            ["Die gespeicherte Profilkonfiguration ist beschädigt oder unvollständig" + position + ". Bitte das Profil neu anlegen."],
            exception);
    }
}

/*
 * Immutable record holding a profile's id, name and source key together with its CSV import
 * settings and last update time.
 */
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Application.Imports;

public sealed record ImportProfileDetails(
    Guid Id,
    string Name,
    string SourceKey,
    CsvImportSettings Settings,
    DateTimeOffset UpdatedAtUtc);

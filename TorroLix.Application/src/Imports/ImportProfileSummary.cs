/*
 * Immutable record with only a profile's id, name and source key, leaving out the settings that
 * ImportProfileDetails carries.
 */
namespace TorroLix.Application.Imports;

public sealed record ImportProfileSummary(
    Guid Id,
    string Name,
    string SourceKey);

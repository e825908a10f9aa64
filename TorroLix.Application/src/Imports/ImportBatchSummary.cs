/*
 * Immutable record describing one import batch by its id, start time, source file and key, mode,
 * status and counts.
 */
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports;

public sealed record ImportBatchSummary(
    Guid Id,
    DateTimeOffset StartedAtUtc,
    string SourceFileName,
    string SourceKey,
    ImportMode Mode,
    ImportBatchStatus Status,
    ImportBatchCounts Counts);

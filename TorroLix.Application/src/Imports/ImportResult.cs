/*
 * Immutable record pairing the id of an import batch with that batch's counts.
 */
using TorroLix.Domain.Imports;

namespace TorroLix.Application.Imports;

public sealed record ImportResult(
    Guid ImportBatchId,
    ImportBatchCounts Counts);

/*
 * Names how an import runs and whether a batch completed or failed.
 */
namespace TorroLix.Domain.Imports;

public enum ImportMode
{
    IncrementalImport = 1,
    CompleteOpenItemsSnapshot = 2
}

public enum ImportBatchStatus
{
    Completed = 1,
    Failed = 2
}

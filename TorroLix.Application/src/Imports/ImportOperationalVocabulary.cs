/*
 * Shared vocabulary for the import pipeline: the source type, the progress stage, the mapped
 * column field, and the action chosen for each customer and each row. Only ImportCustomerAction
 * names a zero value, None; the others start at 1.
 */
namespace TorroLix.Application.Imports;

public enum ReceivablesSourceType
{
    Csv = 1
}

public enum ImportStage
{
    ReadingFile = 1,
    Validating,
    BuildingPreview,
    Applying,
    Completed
}

public enum ImportField
{
    ExternalCustomerId = 1,
    CustomerName,
    CustomerEmail,
    ExternalInvoiceId,
    InvoiceNumber,
    InvoiceDate,
    DueDate,
    OriginalAmount,
    OpenAmount,
    Currency,
    SourceStatus
}

public enum ImportCustomerAction
{
    None = 0,
    Existing = 1,
    NewCustomer = 2,
    UpdatedCustomer = 3
}

/// <summary>
/// Implicit numbering runs from NewInvoice at 1 to MissingFromSnapshot at 8.
/// </summary>
public enum ImportRowAction
{
    NewInvoice = 1,
    UpdatedInvoice,
    MarkPaid,
    Unchanged,
    DuplicateRow,
    Invalid,
    Conflict,
    MissingFromSnapshot
}

namespace TorroLix.Application.Imports;

public sealed record ImportPreviewRow
{
    public int? LineNumber { get; init; }

    public required string CustomerName { get; init; }

    public required string InvoiceNumber { get; init; }

    public DateOnly? DueDate { get; init; }

    public decimal? OpenAmount { get; init; }

    public string? Currency { get; init; }

    /// <summary>
    /// Set when Currency came from the profile default rather than the file.
    /// </summary>
    public bool CurrencyIsProfileDefault { get; init; }

    public required ImportRowAction Action { get; init; }

    public required ImportCustomerAction CustomerAction { get; init; }

    public required string Message { get; init; }

    public bool RequiresReview { get; init; }

    /// <summary>
    /// True when the row would change stored data, either the invoice (new, updated, paid or
    /// missing from snapshot) or the customer (new or updated); unchanged rows return false.
    /// </summary>
    public bool IsChange =>
        Action is ImportRowAction.NewInvoice or ImportRowAction.UpdatedInvoice or ImportRowAction.MarkPaid or ImportRowAction.MissingFromSnapshot
        || CustomerAction is ImportCustomerAction.NewCustomer or ImportCustomerAction.UpdatedCustomer;
}

namespace TorroLix.Application.Imports;

/// <summary>Was eine Quelle gelesen hat: gültige offene Posten und fehlerhafte Sätze.</summary>
public sealed record ReceivablesReadResult(
    int RecordsRead,
    IReadOnlyList<SourceOpenItem> Items,
    IReadOnlyList<SourceRecordError> Errors)
{
    /// <summary>Der Fingerabdruck des gelesenen Inhalts, um Änderungen vor dem Übernehmen zu erkennen.</summary>
    public string? SourceFingerprint { get; init; }
}

/// <summary>Ein gelesener offener Posten der Quelle.</summary>
public sealed record SourceOpenItem
{
    public required string SourceRecordReference { get; init; }

    public int? SourceLineNumber { get; init; }

    public string? ExternalCustomerId { get; init; }

    public required string CustomerName { get; init; }

    public string? CustomerEmail { get; init; }

    public string? ExternalInvoiceId { get; init; }

    public required string InvoiceNumber { get; init; }

    public DateOnly? InvoiceDate { get; init; }

    public DateOnly DueDate { get; init; }

    public decimal OpenAmount { get; init; }

    public decimal? OriginalAmount { get; init; }

    public string? Currency { get; init; }

    public bool CurrencyIsProfileDefault { get; init; }

    public string? SourceStatus { get; init; }
}

/// <summary>Ein Satz der Quelle, der nicht gelesen werden konnte.</summary>
public sealed record SourceRecordError(string SourceRecordReference, string FieldName, string Message)
{
    public int? SourceLineNumber { get; init; }

    public string? RawExternalInvoiceId { get; init; }

    public string? RawInvoiceNumber { get; init; }

    public string? RawCustomerName { get; init; }
}

/// <summary>Die Quelle kann nicht gelesen werden (Datei fehlt, Format ungültig …).</summary>
public sealed class ReceivablesSourceException : Exception
{
    public ReceivablesSourceException(string message)
        : base(message)
    {
    }

    public ReceivablesSourceException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

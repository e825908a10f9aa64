namespace TorroLix.Domain.Communications;

/// <summary>
/// The narrow view the resolver needs of a case's candidate invoice. It carries everything
/// the rule consults and nothing else, so the resolver never reaches into the case aggregate.
/// </summary>
public sealed record CorrelationCase(Guid ReceivableCaseId, Guid CustomerId, string? InvoiceNumber, bool IsOpen);

/// <summary>
/// Address as stored; the directory normalizes it and drops rows that fail normalization.
/// </summary>
public sealed record CorrelationCustomer(Guid CustomerId, string EmailAddress);

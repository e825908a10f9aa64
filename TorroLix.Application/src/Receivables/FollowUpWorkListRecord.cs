using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

/// <summary>Projection for the follow-ups work list: a follow-up with the invoice context a team needs to act on it.</summary>
public sealed record FollowUpWorkListRecord(
    Guid FollowUpId,
    Guid ReceivableCaseId,
    FollowUpReason Reason,
    FollowUpStatus Status,
    DateOnly DueDate,
    DateTimeOffset? CompletedAtUtc,
    string CustomerName,
    string InvoiceNumber,
    Money OpenAmount,
    InvoiceStatus InvoiceStatus,
    ReceivableStatus CaseStatus);

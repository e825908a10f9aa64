using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Ein Vorgang als Bündel seiner Sachverhalte — der Rohstoff der Queue.
/// Die Anwendung ordnet ihn mit <see cref="WorkQueueRules"/> ein.
/// </summary>
public sealed record ReceivableWorkQueueRecord(
    Guid ReceivableCaseId,
    string CustomerName,
    string InvoiceNumber,
    Money OpenAmount,
    DateOnly DueDate,
    InvoiceStatus InvoiceStatus,
    ReceivableStatus CaseStatus,
    DateOnly? PausedUntil,
    DateTimeOffset? MissingFromSourceSinceUtc,
    IReadOnlyList<FollowUpItem> OpenFollowUps);

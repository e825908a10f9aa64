/*
 * Immutable records carrying a receivable case's customer, invoice, amounts, statuses, open
 * follow-ups, timeline and version as one read-only view. Nothing is computed here; callers fill
 * every value when building it.
 */
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

public sealed partial record ReceivableDetail
{
    /// <summary>
    /// Members marked required must be set in the object initializer or construction fails to
    /// compile; the nullable ones may be left out and stay null.
    /// </summary>
    public required Guid ReceivableCaseId { get; init; }
    public required string CustomerName { get; init; }
    public string? CustomerEmail { get; init; }
    public string? ExternalCustomerId { get; init; }
    public required string InvoiceNumber { get; init; }
    public string? ExternalInvoiceId { get; init; }
    public DateOnly? InvoiceDate { get; init; }
    public required DateOnly DueDate { get; init; }
    /// <summary>
    /// Taken as supplied, not derived here from DueDate.
    /// </summary>
    public required int DaysOverdue { get; init; }
    public required Money OriginalAmount { get; init; }
    public required Money OpenAmount { get; init; }
    public required InvoiceStatus InvoiceStatus { get; init; }
    public required ReceivableStatus CaseStatus { get; init; }
    public DateOnly? PausedUntil { get; init; }
    public CollectionBlockReason? CollectionBlock { get; init; }
    public string? SourceStatus { get; init; }
    public DateTimeOffset? MissingFromSourceSinceUtc { get; init; }
    public required IReadOnlyList<FollowUpItem> OpenFollowUps { get; init; }
    public required IReadOnlyList<TimelineEntry> Timeline { get; init; }
    public required ReceivableCaseVersion Version { get; init; }
    public ActionProposal? Proposal { get; init; }
}

/// <summary>
/// Positional records compare by value, so two items with equal fields are equal.
/// </summary>
public sealed record FollowUpItem(Guid FollowUpId, FollowUpReason Reason, DateOnly DueDate);

/// <summary>
/// ActorType records which kind of actor caused the event.
/// </summary>
public sealed record TimelineEntry(
    DateTimeOffset OccurredAtUtc,
    CaseEventType Type,
    string Summary,
    ActorType ActorType);

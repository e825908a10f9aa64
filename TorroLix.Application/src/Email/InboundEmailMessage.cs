/*
 * Immutable transport record for one received message, filled through init-only properties. Only
 * Uid is required, and the list properties default to empty arrays so readers need no null checks
 * on them.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Email;

/// <summary>
/// Transport-DTO einer eingegangenen Nachricht.
/// </summary>
public sealed record InboundEmailMessage
{
    public required uint Uid { get; init; }
    public string? InternetMessageId { get; init; }

    public string? InReplyTo { get; init; }
    public IReadOnlyList<string> References { get; init; } = [];

    public string? From { get; init; }
    public IReadOnlyList<string> To { get; init; } = [];
    public string? Subject { get; init; }

    public DateTimeOffset? ServerReceivedAtUtc { get; init; }

    public DateTimeOffset? HeaderDateUtc { get; init; }

    public string? PlainTextBody { get; init; }
    /// <summary>
    /// Remains NoText unless the producer sets another status.
    /// </summary>
    public MessageContentStatus ContentStatus { get; init; } = MessageContentStatus.NoText;
    /// <summary>
    /// Set separately from Attachments, so nothing here keeps the count and the list in step.
    /// </summary>
    public int AttachmentCount { get; init; }

    /// <summary>Offengelegte Metadaten; der Inhalt bleibt im Transport.</summary>
    public IReadOnlyList<EmailAttachmentInfo> Attachments { get; init; } = [];
}

/*
 * Two immutable records describe archived inbound and outbound messages: a list row, and a detail
 * view that holds that row as its Summary and adds sender, recipients, body, attachments and
 * failure data. Both are filled only through object initializers, and the compiler rejects an
 * initializer that omits a required member.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

/// <summary>
/// İletişim arşivinde listelenen <b>GELEN/GİDEN</b> kayıt.
/// </summary>
public sealed record CommunicationListItem
{
    public required Guid MessageId { get; init; }
    public required CommunicationDirection Direction { get; init; }
    public required DateTimeOffset AtUtc { get; init; }
    public required string Counterpart { get; init; }
    public required string Subject { get; init; }
    public Guid? ReceivableCaseId { get; init; }
    public string? CustomerName { get; init; }
    public string? InvoiceNumber { get; init; }
    public CommunicationAssignmentSource? AssignmentSource { get; init; }

    public MailCorrelationReason? CorrelationReason { get; init; }

    /// <summary>Aday sayısı; belgelenmemişse 0.</summary>
    public int CandidateCount { get; init; }

    /// <summary>Giden kayıtların teslim durumu.</summary>
    public OutboundDeliveryStatus? DeliveryStatus { get; init; }

    /// <summary>
    /// Not required, so an unset value falls back to the enum's default member.
    /// </summary>
    public MessageContentStatus ContentStatus { get; init; }
    public int AttachmentCount { get; init; }
    public bool NeedsReview { get; init; }
}

/// <summary>Detay sayfasına dönen tam ayrıntı.</summary>
public sealed record CommunicationDetail
{
    /// <summary>
    /// Detail pages reuse the list row here rather than repeating its fields.
    /// </summary>
    public required CommunicationListItem Summary { get; init; }
    public required string Sender { get; init; }
    public required string Recipients { get; init; }
    /// <summary>
    /// Nullable and held apart from Summary.AtUtc, so a missing header date leaves AtUtc untouched.
    /// </summary>
    public DateTimeOffset? HeaderDateUtc { get; init; }

    /// <summary>Mesaj metni.</summary>
    public string? Body { get; init; }

    /// <summary>
    /// Set separately from Summary.AttachmentCount; neither value is derived from the other.
    /// </summary>
    public required IReadOnlyList<AttachmentMetadata> Attachments { get; init; }
    public OutboundFailureReason? FailureReason { get; init; }

    /// <summary>
    /// Teslim durumunun çözümlenebilip çözümlenemeyeceği
    /// (ör. <see cref="OutboundDeliveryStatus.DeliveryUnknown"/>).
    /// </summary>
    public bool CanResolveDelivery { get; init; }
}

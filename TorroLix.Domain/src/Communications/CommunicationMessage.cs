using System.Text;
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>
/// Eine einzelne E-Mail-Nachricht im Sinn des Kommunikations-Journals.
/// <para>
/// Ein <see cref="ReceivableCaseId"/> mit <see cref="CommunicationAssignmentSource.Manual"/> ist
/// maßgeblich, auch bei widerspruchsfreiem Beleg. Jede eingehende Zuordnung ist rückgängig machbar. Die separate
/// Statusachse für ausgehenden Versand hängt nicht an der Korrespondenzachse.
/// </para>
/// </summary>
public sealed class CommunicationMessage
{
    public const int ExternalMessageIdMaxLength = 500;
    public const int SubjectMaxLength = 500;
    public const int SenderMaxLength = 320;
    public const int RecipientsMaxLength = 2000;
    public const int ReferencesMaxLength = 8000;

    /// <summary>Begrenzt jede schon bei der Adapter-Grenze gelesene Referenzliste.</summary>
    public const int MaxStoredReferences = 50;

    /// <summary>Bewahrt in einer gespeicherten Nachricht höchstens diese Zieladressen.</summary>
    public const int MaxStoredRecipients = 50;

    /// <summary>Bewahrt in einer gespeicherten Nachricht höchstens diese Anlagen.</summary>
    public const int MaxStoredAttachments = 50;

    /// <summary>Eine normalisierte Freitextnachricht wird auf diese Länge gekürzt gespeichert.</summary>
    public const int BodyMaxLength = 100_000;

    /// <summary>Aussagekräftige Anzeige für eine eingehende Nachricht ohne auslesbare Senderadresse.</summary>
    public const string UnknownSender = "(unbekannter Absender)";

    private List<CommunicationAttachment> _attachments = [];

    private CommunicationMessage()
    {
        // Persistenz-Formular
    }

    public Guid Id { get; private set; }
    public Guid? ReceivableCaseId { get; private set; }

    /// <summary>Der Adapter-<c>SourceKey</c>, grenzt die externe ID des Provider-Namensraums ab.</summary>
    public string? ExternalSourceKey { get; private set; }

    /// <summary>Die Provider-ID der Nachricht. Gemeinsam mit <see cref="ExternalSourceKey"/> ist sie der Provenienz-Schlüssel.</summary>
    public string? ExternalMessageId { get; private set; }

    public ExternalReference? ExternalReference =>
        ExternalReference.FromStored(ExternalSourceKey, ExternalMessageId);

    public CommunicationDirection Direction { get; private set; }
    public string Subject { get; private set; } = string.Empty;
    public string Sender { get; private set; } = string.Empty;
    public string Recipients { get; private set; } = string.Empty;
    public string? NormalizedBody { get; private set; }
    public string? InternetMessageId { get; private set; }
    public string? InReplyTo { get; private set; }
    public string? References { get; private set; }
    public DateTimeOffset ReceivedOrSentAtUtc { get; private set; }
    public DateTimeOffset? HeaderDateUtc { get; private set; }
    public MessageContentStatus ContentStatus { get; private set; }
    public int AttachmentCount { get; private set; }
    public IReadOnlyList<CommunicationAttachment> Attachments => _attachments;
    public CommunicationAssignmentSource? AssignmentSource { get; private set; }
    public MailCorrelationReason? CorrelationReason { get; private set; }
    public int CorrelationCandidateCount { get; private set; }

    /// <summary>Ausschließlich für Direction=Outbound gesetzt.</summary>
    public OutboundDeliveryStatus? DeliveryStatus { get; private set; }
    public OutboundFailureReason? FailureReason { get; private set; }
    public Guid? DraftId { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>
    /// Alle bekannten Message-IDs des Thread-Kontexts, neueste zuerst: die direkte Antwort aus
    /// <c>In-Reply-To</c>, danach die zur Antwort gehörige Kette aus <c>References</c>.
    /// </summary>
    public IReadOnlyList<string> ReferencedMessageIds =>
        InternetMessageIds.NormalizeList(
            new[] { InReplyTo }.Concat((References ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            MaxStoredReferences + 1);

    /// <summary>
    /// Erzeugt eine eingehende Nachricht. Reserviert: <see cref="TorroLix.Domain.Common.ExternalReference"/>
    /// mit dem Adapter-<c>SourceKey</c> als eigener Namensraum.
    /// </summary>
    public static CommunicationMessage CreateInbound(InboundMessageData data, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(data);
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        data.Source.EnsureIdMaxLength(ExternalMessageIdMaxLength, "Die externe Nachrichten-ID");

        if (!Enum.IsDefined(data.ContentStatus))
        {
            throw new DomainRuleViolationException("Unbekannter Inhaltsstatus.");
        }

        // References are capped by count here and again by total length in JoinLimited; whichever
        // limit is hit first decides how many survive.
        var references = InternetMessageIds.NormalizeList(data.References, MaxStoredReferences);
        var message = new CommunicationMessage
        {
            Id = Guard.NewId(nowUtc),
            Direction = CommunicationDirection.Inbound,
            ExternalSourceKey = data.Source.SourceKey,
            ExternalMessageId = data.Source.ExternalId,
            InternetMessageId = InternetMessageIds.TryNormalize(data.InternetMessageId),
            InReplyTo = InternetMessageIds.TryNormalize(data.InReplyTo),
            References = JoinLimited(references, ' ', ReferencesMaxLength)
        };
        // An unreadable sender does not reject the inbound mail; it is stored with the
        // UnknownSender placeholder instead.
        message.Sender = EmailAddresses.TryNormalize(data.SenderAddress) ?? UnknownSender;
        // Invalid addresses are dropped silently, duplicates are removed after normalisation (so
        // case variants collapse), and at most 50 remain before the 2000-character limit applies.
        message.Recipients = JoinLimited(
            data.Recipients.Select(EmailAddresses.TryNormalize).OfType<string>().Distinct(StringComparer.Ordinal).Take(MaxStoredRecipients),
            ',',
            RecipientsMaxLength) ?? string.Empty;
        message.Subject = MessageText.SingleLine(data.Subject, SubjectMaxLength) ?? string.Empty;
        message.ReceivedOrSentAtUtc = Guard.Utc(data.ReceivedAtUtc, "Der Empfangszeitpunkt");
        message.HeaderDateUtc = data.HeaderDateUtc is { } header ? Guard.Utc(header, "Das Datum laut Nachrichtenkopf") : null;
        message.ContentStatus = data.ContentStatus;
        // The reported count can exceed the stored list, because at most MaxStoredAttachments
        // entries are kept, so the larger of the two values is used.
        message.AttachmentCount = Math.Max(data.AttachmentCount, data.Attachments.Count);
        message.CreatedAtUtc = nowUtc;
        message.UpdatedAtUtc = nowUtc;

        var body = MessageText.MultiLine(data.Body);
        if (body is not null && body.Length > BodyMaxLength)
        {
            body = MessageText.Truncate(body, BodyMaxLength);
            // Only Complete is downgraded to Truncated; any other status already reports an
            // incomplete body and is left as it is.
            if (message.ContentStatus == MessageContentStatus.Complete)
            {
                message.ContentStatus = MessageContentStatus.Truncated;
            }
        }
        message.NormalizedBody = body;

        // Attachments beyond the first 50 are not stored, but AttachmentCount still reflects them.
        foreach (var attachment in data.Attachments.Take(MaxStoredAttachments))
        {
            message._attachments.Add(CommunicationAttachment.Create(
                attachment.FileName, attachment.ContentType, attachment.SizeBytes, nowUtc));
        }

        return message;
    }

    /// <summary>Erzeugt eine ausgehende Nachricht, die sich im Versand befindet.</summary>
    public static CommunicationMessage CreateOutbound(
        Guid draftId,
        Guid receivableCaseId,
        SourceKey mailboxSource,
        string fromAddress,
        string recipient,
        string subject,
        string body,
        string internetMessageId,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(mailboxSource);
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        // Outbound mail is created already assigned to its case with source Outgoing.
        // EnsureInbound stops the assignment methods from ever changing it later.
        return new CommunicationMessage
        {
            Id = Guard.NewId(nowUtc),
            Direction = CommunicationDirection.Outbound,
            DraftId = Guard.RequiredId(draftId, "Der Entwurf"),
            ReceivableCaseId = Guard.RequiredId(receivableCaseId, "Der Vorgang"),
            AssignmentSource = CommunicationAssignmentSource.Outgoing,
            ExternalSourceKey = mailboxSource.Value,
            Sender = EmailAddresses.TryNormalize(fromAddress)
                ?? throw new DomainRuleViolationException("Die Absenderadresse ist ungültig."),
            Recipients = EmailAddresses.TryNormalize(recipient)
                ?? throw new DomainRuleViolationException("Die Empfängeradresse ist ungültig."),
            Subject = MessageText.SingleLine(subject, SubjectMaxLength)
                ?? throw new DomainRuleViolationException("Der Betreff darf nicht leer sein."),
            NormalizedBody = MessageText.MultiLine(body)
                ?? throw new DomainRuleViolationException("Der Text darf nicht leer sein."),
            InternetMessageId = InternetMessageIds.TryNormalize(internetMessageId)
                ?? throw new DomainRuleViolationException("Die Message-ID ist ungültig."),
            ReceivedOrSentAtUtc = nowUtc,
            ContentStatus = MessageContentStatus.Complete,
            DeliveryStatus = OutboundDeliveryStatus.Sending,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>
    /// Erstzuordnung einer eingehenden Nachricht nach dem reinen Korrelationsurteil. Eine bereits
    /// vorhandene Zuordnung wird nie überschrieben: das gilt für belegte sowie für manuelle
    /// Zuordnungen. Liefert <c>true</c>, wenn die Nachricht neu zugeordnet wurde.
    /// </summary>
    public bool ApplyCorrelation(MailCorrelationResult result, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        EnsureInbound();

        if (ReceivableCaseId is not null)
        {
            // Manuelle oder bereits aus Beleg erzeugte Zuordnung bleibt unangetastet.
            return false;
        }

        // Reason and candidate count are recorded even when no case is assigned, so an ambiguous
        // or failed correlation stays visible on the message.
        CorrelationReason = result.Reason;
        CorrelationCandidateCount = result.CandidateCount;
        UpdatedAtUtc = nowUtc;

        // Only an exact outcome that carries a case ID assigns the message; every other outcome
        // leaves ReceivableCaseId null.
        if (result is { Outcome: MailCorrelationOutcome.AssignedExact, ReceivableCaseId: { } caseId })
        {
            ReceivableCaseId = caseId;
            AssignmentSource = CommunicationAssignmentSource.Automatic;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ordnet eine eingehende Nachricht manuell zu oder setzt eine bestehende Zuordnung um.
    /// Liefert den bisherigen Vorgang, falls es einen gab. Wirft, wenn die Nachricht dem Vorgang
    /// bereits zugeordnet ist.
    /// </summary>
    public Guid? AssignManually(Guid receivableCaseId, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        EnsureInbound();

        var target = Guard.RequiredId(receivableCaseId, "Der Vorgang");
        // Reassigning to the same case throws instead of being a no-op. A null current case never
        // matches, so a first manual assignment always goes through.
        if (ReceivableCaseId == target)
        {
            throw new DomainRuleViolationException("Die Nachricht ist diesem Vorgang bereits zugeordnet.");
        }

        var previousCaseId = ReceivableCaseId;
        ReceivableCaseId = target;
        AssignmentSource = CommunicationAssignmentSource.Manual;
        CorrelationReason = MailCorrelationReason.ManualAssignment;
        UpdatedAtUtc = nowUtc;
        return previousCaseId;
    }

    /// <summary>
    /// Hebt die Zuordnung wieder auf. Wirft, wenn es nichts aufzuheben gibt.
    /// </summary>
    /// <returns>Die Vorgangs-ID, von der die Zuordnung gelöst wurde.</returns>
    public Guid Unassign(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        EnsureInbound();

        if (ReceivableCaseId is not { } previous)
        {
            throw new DomainRuleViolationException("Die Nachricht ist keinem Vorgang zugeordnet.");
        }

        ReceivableCaseId = null;
        AssignmentSource = null;
        // The reason stays ManualAssignment after unlinking, which records that a person removed
        // the link. A later ApplyCorrelation may assign the message again, because the case is
        // null once more.
        CorrelationReason = MailCorrelationReason.ManualAssignment;
        UpdatedAtUtc = nowUtc;
        return previous;
    }

    public void MarkSent(DateTimeOffset nowUtc)
    {
        SetDelivery(OutboundDeliveryStatus.Sent, null, nowUtc, OutboundDeliveryStatus.Sending);
    }

    public void MarkFailed(OutboundFailureReason reason, DateTimeOffset nowUtc)
    {
        if (!Enum.IsDefined(reason))
        {
            throw new DomainRuleViolationException("Unbekannter Fehlergrund.");
        }

        SetDelivery(OutboundDeliveryStatus.Failed, reason, nowUtc, OutboundDeliveryStatus.Sending);
    }

    /// <summary>Der Provider hat einen vorübergehenden Transportfehler zurückgemeldet. Eine Zustellung ist nicht nachweisbar.</summary>
    public void MarkDeliveryUnknown(DateTimeOffset nowUtc)
    {
        SetDelivery(OutboundDeliveryStatus.DeliveryUnknown, null, nowUtc, OutboundDeliveryStatus.Sending);
    }

    /// <summary>Der Eingangslauf hat unabhängig eine Rückmeldung für diese Nachricht gefunden.</summary>
    public void ConfirmDelivered(DateTimeOffset nowUtc)
    {
        // A late confirmation may also come straight from Sending, not only after DeliveryUnknown;
        // from Sent or Failed it throws.
        SetDelivery(OutboundDeliveryStatus.Sent, null, nowUtc, OutboundDeliveryStatus.DeliveryUnknown, OutboundDeliveryStatus.Sending);
    }

    public void ConfirmNotDelivered(DateTimeOffset nowUtc)
    {
        SetDelivery(
            OutboundDeliveryStatus.Failed,
            OutboundFailureReason.ConfirmedNotDelivered,
            nowUtc,
            OutboundDeliveryStatus.DeliveryUnknown,
            OutboundDeliveryStatus.Sending);
    }

    /// <summary>
    /// Values are appended whole or not at all: the first value that would push the length past
    /// maxLength ends the join. For example, with a limit of 10, the values "abcd" and "efghij"
    /// give "abcd", because the second would need 11 characters including the separator.
    /// </summary>
    private static string? JoinLimited(IEnumerable<string> values, char separator, int maxLength)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            var extra = builder.Length == 0 ? value.Length : value.Length + 1;
            if (builder.Length + extra > maxLength)
            {
                break;
            }
            if (builder.Length > 0)
            {
                builder.Append(separator);
            }
            builder.Append(value);
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    private void SetDelivery(
        OutboundDeliveryStatus status,
        OutboundFailureReason? reason,
        DateTimeOffset nowUtc,
        params OutboundDeliveryStatus[] allowedFrom)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        // Inbound mail has a null DeliveryStatus, so this check rejects every status change on it.
        // Sent and Failed appear in no allowedFrom list, which makes them final.
        if (Direction != CommunicationDirection.Outbound || DeliveryStatus is not { } current || !allowedFrom.Contains(current))
        {
            throw new DomainRuleViolationException("Der Versandstatus dieser Nachricht kann so nicht geändert werden.");
        }

        DeliveryStatus = status;
        // Transitions that pass a null reason also clear an earlier failure reason.
        FailureReason = reason;
        UpdatedAtUtc = nowUtc;
    }

    private void EnsureInbound()
    {
        if (Direction != CommunicationDirection.Inbound)
        {
            throw new DomainRuleViolationException("Ausgehende Nachrichten bleiben ihrem Vorgang zugeordnet.");
        }
    }
}

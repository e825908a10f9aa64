using System.Globalization;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

/// <summary>Die Schlüssel, unter denen abgerufene Nachrichten wiedererkannt werden.</summary>
public static class CommunicationKeys
{
    /// <summary>Die externe ID einer IMAP-Nachricht: Ordner, UIDVALIDITY und UID.</summary>
    public static string ImapMessageId(string folder, uint uidValidity, uint uid)
        => string.Create(CultureInfo.InvariantCulture, $"imap:{folder}:{uidValidity}:{uid}");

    /// <summary>
    /// Nach einem Wechsel der UIDVALIDITY kommen bekannte Nachrichten unter neuen UIDs wieder: dieselbe
    /// Message-ID mit demselben Absender, Zeitpunkt, Betreff, Text und denselben Anhängen gilt als Duplikat.
    /// </summary>
    public static bool IsResyncDuplicate(CommunicationMessage message, ResyncCandidate candidate)
        => string.Equals(message.InternetMessageId, candidate.InternetMessageId, StringComparison.Ordinal)
           && message.ReceivedOrSentAtUtc == candidate.ReceivedAtUtc
           && string.Equals(message.Sender, candidate.Sender, StringComparison.Ordinal)
           && string.Equals(message.Subject, candidate.Subject, StringComparison.Ordinal)
           && string.Equals(message.NormalizedBody ?? string.Empty, candidate.Body ?? string.Empty, StringComparison.Ordinal)
           && message.ContentStatus == candidate.ContentStatus
           && message.AttachmentCount == candidate.AttachmentCount;
}

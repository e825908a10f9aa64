/*
 * Keeps the name, content type and size of an incoming attachment, cleaning each value on creation
 * and falling back to defaults instead of rejecting bad input.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>Die Metadaten eines Anhangs einer eingegangenen Nachricht; der Inhalt wird nicht gespeichert.</summary>
public sealed class CommunicationAttachment
{
    public const int FileNameMaxLength = 255;
    public const int ContentTypeMaxLength = 127;

    private CommunicationAttachment() { }

    public Guid Id { get; private set; }

    public Guid CommunicationMessageId { get; private set; }

    public string FileName { get; private set; } = string.Empty;

    public string ContentType { get; private set; } = string.Empty;

    public long? SizeBytes { get; private set; }

    public static CommunicationAttachment Create(string fileName, string contentType, long? sizeBytes, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // When MessageText.SingleLine yields null, placeholders are stored. A negative size, e.g.
        // -1, becomes null (unknown), while zero is kept.
        return new CommunicationAttachment
        {
            Id = Guard.NewId(nowUtc),
            FileName = MessageText.SingleLine(fileName, FileNameMaxLength) ?? "(ohne Namen)",
            ContentType = MessageText.SingleLine(contentType, ContentTypeMaxLength) ?? "application/octet-stream",
            SizeBytes = sizeBytes is < 0 ? null : sizeBytes
        };
    }
}

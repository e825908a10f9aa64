namespace TorroLix.Application.Email;

/// <summary>
/// Metadaten eines Anhangs; der Inhalt gehört nicht dazu.
/// </summary>
public sealed record EmailAttachmentInfo(
    string FileName,
    string ContentType,
    long? SizeBytes);

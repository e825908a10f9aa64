/*
 * Carries a failed mailbox operation as an exception with an EmailOperationStatus that callers can
 * read. The three standard constructors set that status to ProtocolError.
 */
namespace TorroLix.Application.Email;

/// <summary>
/// Technisches Scheitern einer Postfach-Operation; <see cref="Status"/> nennt die Art.
/// </summary>
public sealed class EmailTransportException : Exception
{
    public EmailTransportException()
        : this(EmailOperationStatus.ProtocolError) { }

    public EmailTransportException(string message)
        : base(message) => Status = EmailOperationStatus.ProtocolError;

    public EmailTransportException(string message, Exception innerException)
        : base(message, innerException) => Status = EmailOperationStatus.ProtocolError;

    /// <summary>
    /// The caller chooses the status here, and the message is always the same fixed German text.
    /// </summary>
    public EmailTransportException(
        EmailOperationStatus status,
        Exception? innerException = null)
        : base("Die Verbindung zum Postfach ist fehlgeschlagen.", innerException) =>
        Status = status;

    public EmailOperationStatus Status { get; }
}

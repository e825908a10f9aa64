using System.Net.Sockets;
using TorroLix.Application.Email;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace TorroLix.Infrastructure.Email;

/// <summary>
/// Klassifikation von Bibliotheksausnahmen (MailKit, Sockets, E/A) in stabile interne
/// Mailstatuswerte, damit kein Aufrufer an der Bibliotheksbindung hängt.
/// </summary>
internal static class MailErrorClassifier
{
    /// <summary>
    /// Klassifiziert eine IMAP- oder SMTP-Ausnahme. Für den Sendevorgang ergänzt
    /// <see cref="ClassifyDuringSend"/> das Versandergebnis.
    /// </summary>
    public static EmailOperationStatus Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The order matters: the first matching case wins, so more specific patterns must come
        // before their base types.
        return exception switch
        {
            // Anmeldung vom Server abgewiesen
            AuthenticationException => EmailOperationStatus.AuthenticationFailed,

            // TLS-Zertifikat oder Handshake-Fehler
            SslHandshakeException or System.Security.Authentication.AuthenticationException =>
                EmailOperationStatus.TlsFailure,

            // Vom Server nicht unterstützte Option: konfigurationsbedingt
            NotSupportedException => EmailOperationStatus.TlsFailure,

            TimeoutException => EmailOperationStatus.Timeout,

            SocketException { SocketErrorCode: SocketError.TimedOut } => EmailOperationStatus.Timeout,

            // Verbindungsaufbau, DNS-Fehler, abgewiesene Verbindung
            SocketException => EmailOperationStatus.ConnectionFailed,

            // E/A-Fehler werden nach ihrer inneren Ausnahme unterschieden
            IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } } =>
                EmailOperationStatus.Timeout,
            IOException { InnerException: TimeoutException } => EmailOperationStatus.Timeout,
            IOException => EmailOperationStatus.ConnectionFailed,

            // Operation auf einer nicht verbundenen Verbindung
            ServiceNotConnectedException => EmailOperationStatus.ConnectionFailed,

            // Befehl vom Server abgelehnt
            CommandException => EmailOperationStatus.ServerRejected,

            // Unerwartete oder unvollständige Serverantwort
            ProtocolException => EmailOperationStatus.ProtocolError,

            _ => EmailOperationStatus.ProtocolError,
        };
    }

    /// <summary>
    /// Klassifiziert eine Ausnahme während des Versands. Lehnt der Server einen SMTP-Befehl ab,
    /// gilt der Versand als nicht begonnen; jeder andere Fehler ist zustellungsunbestätigt.
    /// </summary>
    public static EmailSendResult ClassifyDuringSend(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // SmtpCommandException is checked first; every other exception, CommandException types
        // included, goes to Classify as unconfirmed.
        return exception is SmtpCommandException
            ? new EmailSendResult(EmailSendOutcome.NotSent, EmailOperationStatus.ServerRejected)
            : new EmailSendResult(EmailSendOutcome.Unknown, Classify(exception));
    }
}

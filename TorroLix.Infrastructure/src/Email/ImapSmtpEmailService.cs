using TorroLix.Application.Common.Time;
using TorroLix.Application.Email;
using TorroLix.Application.Security;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.Extensions.Logging;

namespace TorroLix.Infrastructure.Email;

/// <summary>
/// E-Mail-Gateway auf Basis von MailKit (IMAP/SMTP). Senden und IMAP-Test/Öffnen teilen sich
/// ausschließlich diese Klasse, damit genau ein Stack TLS-Handling, Authentifizierung,
/// Timeouts und Zertifikatsprüfung besitzt. Jede Operation öffnet ihre eigene Verbindung.
/// </summary>
internal sealed class ImapSmtpEmailService : IEmailService
{
    private readonly ISecretStore _secretStore;
    private readonly IClock _clock;
    private readonly ILogger<ImapSmtpEmailService> _logger;
    private readonly ILoggerFactory _loggerFactory;

    public ImapSmtpEmailService(
        ISecretStore secretStore, IClock clock, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _secretStore = secretStore;
        _clock = clock;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ImapSmtpEmailService>();
    }

    public async Task<MailboxConnectionTestResult> TestConnectionAsync(
        MailboxConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The secret is looked up once, before any connection; a missing password reports
        // PasswordMissing for both protocols without touching the network.
        var password = await _secretStore.TryGetAsync(connection.PasswordKey, cancellationToken)
            .ConfigureAwait(false);
        if (password is null)
        {
            return new MailboxConnectionTestResult(
                EmailOperationStatus.MissingCredentials, EmailOperationStatus.MissingCredentials);
        }

        // IMAP und SMTP sind unabhängige Tests: der Mailbox-Besitzer muss den Fehlergrund
        // pro Protokoll sehen können. Beide laufen nacheinander mit eigener Verbindung.
        var imap = await TestImapAsync(connection, password, cancellationToken).ConfigureAwait(false);
        // SMTP runs after IMAP regardless of the IMAP result, so one failing protocol never hides
        // the status of the other.
        var smtp = await TestSmtpAsync(connection, password, cancellationToken).ConfigureAwait(false);

        return new MailboxConnectionTestResult(imap, smtp);
    }

    public async Task<InboxOpenResult> OpenInboxAsync(
        MailboxConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var password = await _secretStore.TryGetAsync(connection.PasswordKey, cancellationToken)
            .ConfigureAwait(false);
        if (password is null)
        {
            return new InboxOpenResult(EmailOperationStatus.MissingCredentials, null);
        }

        // Die offene Verbindung wird hier angelegt und an den Aufrufer weitergereicht. Bei jedem
        // Fehlschlag vor dem Übertragen des Eigentums an die Sitzung muss der Client hier
        // aufgeräumt werden — andernfalls bliebe eine halboffene Verbindung zurück.
        var client = CreateImapClient();
        try
        {
            var connectOutcome = await ConnectImapAsync(client, connection, password, cancellationToken)
                .ConfigureAwait(false);
            if (connectOutcome != EmailOperationStatus.Success)
            {
                // The session was never created, so this method still owns the client and must
                // dispose it before returning the failure.
                client.Dispose();
                return new InboxOpenResult(connectOutcome, null);
            }

            var session = await OpenReadOnlyInboxAsync(
                    client, _loggerFactory.CreateLogger<ImapInboxSession>(), cancellationToken)
                .ConfigureAwait(false);
            // From here the session owns the client; disposing it in this method would close the
            // connection handed to the caller.
            return new InboxOpenResult(EmailOperationStatus.Success, session);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on unchanged, but the client is still released first because
            // no session exists yet.
            client.Dispose();
            throw;
        }
        catch (Exception exception)
        {
            // Fehlschlag NACH erfolgreichem Verbinden (etwa Abweisung von OpenAsync):
            // die Sitzung kommt nie zurück, der Client muss hier enden.
            client.Dispose();

            // Any failure after connecting, such as the server refusing to open INBOX, becomes a
            // status instead of an exception.
            var status = MailErrorClassifier.Classify(exception);
            _logger.LogWarning("IMAP: INBOX konnte nicht geöffnet werden ({Status}, {ExceptionType}).",
                status, exception.GetType().Name);
            return new InboxOpenResult(status, null);
        }
    }

    public async Task<EmailSendResult> SendAsync(
        MailboxConnection connection, OutboundEmailMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(message);

        var password = await _secretStore.TryGetAsync(connection.PasswordKey, cancellationToken)
            .ConfigureAwait(false);
        if (password is null)
        {
            // With no password no connection is attempted, so the outcome is AttemptNotStarted and
            // a retry cannot send a duplicate.
            return new EmailSendResult(EmailSendOutcome.NotSent, EmailOperationStatus.MissingCredentials);
        }

        // Der RFC-822-Text wird vor der ersten Netzwerkkommunikation erzeugt: ein defekter
        // Empfänger gehört zur sicheren Klasse "Versand nicht begonnen". Das Datum stammt
        // aus der Anwendungszeitbasis, nie aus dem Betriebssystem.
        MimeMessage mime;
        try
        {
            // Address parsing can fail here, before the network is used, so a bad recipient maps
            // to InvalidMessage with AttemptNotStarted.
            mime = BuildMessage(message, _clock.UtcNow);
        }
        catch (ParseException)
        {
            return new EmailSendResult(EmailSendOutcome.NotSent, EmailOperationStatus.InvalidConfiguration);
        }

        var client = CreateSmtpClient();
        try
        {
            var connectOutcome = await ConnectSmtpAsync(client, connection, password, cancellationToken)
                .ConfigureAwait(false);
            if (connectOutcome != EmailOperationStatus.Success)
            {
                _logger.LogWarning("SMTP: Versand nicht begonnen ({Status}).", connectOutcome);
                // Connection or login failed before any message data went out, so nothing can have
                // been delivered.
                return new EmailSendResult(EmailSendOutcome.NotSent, connectOutcome);
            }

            // The send itself runs without the caller's token; cancellation can only interrupt
            // steps before this point.
            var result = await TransmitAsync(client, mime, _logger).ConfigureAwait(false);
            // Disconnecting comes after the result is fixed and cannot change it, because
            // DisconnectQuietlyAsync swallows its own errors.
            await DisconnectQuietlyAsync(client).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // Disposal runs on every path, including when cancellation escapes from the connect
            // step.
            client.Dispose();
        }
    }

    /// <summary>
    /// Öffnet auf einer verbundenen, authentifizierten IMAP-Verbindung die INBOX schreibgeschützt
    /// und übergibt Verbindung und Ordner an eine neue Sitzung.
    /// </summary>
    internal static async Task<ImapInboxSession> OpenReadOnlyInboxAsync(
        ImapClient client, ILogger<ImapInboxSession> logger, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Read-only access means polling never changes flags such as Seen on the server.
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        return new ImapInboxSession(client, client.Inbox, logger);
    }

    /// <summary>
    /// Überträgt die Nachricht über eine bereits verbundene und authentifizierte SMTP-Verbindung
    /// und klassifiziert das Ergebnis. Ein verbundener Client bedeutet hier nie implizit
    /// „gesendet“: ein Fehler während der Übertragung ist ausdrücklich zustellungsunbestätigt.
    /// </summary>
    internal static async Task<EmailSendResult> TransmitAsync(
        SmtpClient client, MimeMessage message, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(logger);

        // Nach dem Beginn der Übertragung ist ein Abbruch ausdrücklich untersagt:
        // hier wird bewusst kein CancellationToken durchgereicht.
        try
        {
            // CancellationToken.None ensures a transfer that has started is never aborted midway,
            // which would leave its delivery state unknown.
            await client.SendAsync(message, CancellationToken.None).ConfigureAwait(false);
            return new EmailSendResult(EmailSendOutcome.Sent, EmailOperationStatus.Success);
        }
        catch (Exception exception)
        {
            // An SMTP command rejection counts as not started; any other failure here counts as
            // delivery unconfirmed.
            var result = MailErrorClassifier.ClassifyDuringSend(exception);
            logger.LogWarning("SMTP: Versandfehler ({Outcome}, {Status}, {ExceptionType}).",
                result.Outcome, result.Status, exception.GetType().Name);
            return result;
        }
    }

    /// <summary>
    /// Baut die ausgehende RFC-822-Nachricht ohne HTML-Teil und ohne Anhänge.
    /// Betreff und Absender/Empfänger kommen aus der Anwendungsschicht, das Datum aus deren
    /// Zeitbasis. Das Parsen der Adressen kann werfen; die Ausnahme bleibt dem Aufrufer überlassen.
    /// </summary>
    internal static MimeMessage BuildMessage(OutboundEmailMessage message, DateTimeOffset date)
    {
        ArgumentNullException.ThrowIfNull(message);

        var result = new MimeMessage
        {
            // Der Betreff wird auf eine einzige Zeile begrenzt — Tiefenverteidigung für
            // jeden Aufrufer.
            Subject = TorroLix.Domain.Communications.MessageText.SingleLine(message.Subject, 500)
                      ?? string.Empty,
            MessageId = message.InternetMessageId,
            Date = date,
        };
        // MailboxAddress.Parse throws ParseException on invalid input; SendAsync relies on that to
        // map it to InvalidMessage.
        result.From.Add(MailboxAddress.Parse(message.From));
        result.To.Add(MailboxAddress.Parse(message.To));
        if (message.InReplyTo is { } inReplyTo)
        {
            // In-Reply-To and References are set only from the given values, so threading headers
            // stay empty when none are supplied.
            result.InReplyTo = inReplyTo;
        }

        foreach (var reference in message.References)
        {
            result.References.Add(reference);
        }

        // Reiner Text in CRLF: Speicherform ist LF, das SMTP-Protokoll verlangt CRLF.
        var body = new TextPart(MimeKit.Text.TextFormat.Plain);
        // Example: "a\nb" becomes "a\r\nb". The text must use bare LF; any existing "\r\n" would
        // become "\r\r\n".
        body.SetText("utf-8", message.PlainTextBody.Replace("\n", "\r\n", StringComparison.Ordinal));
        result.Body = body;
        return result;
    }

    /// <summary>
    /// One shared limit from MailLimits sets the timeout for both IMAP and SMTP clients.
    /// </summary>
    private static int TimeoutMilliseconds => (int)MailLimits.OperationTimeout.TotalMilliseconds;

    private static ImapClient CreateImapClient()
    {
        // Das systemweite Zertifikatsvertrauen bleibt Standard.
        return new ImapClient { Timeout = TimeoutMilliseconds };
    }

    private static SmtpClient CreateSmtpClient()
    {
        return new SmtpClient { Timeout = TimeoutMilliseconds };
    }

    private async Task<EmailOperationStatus> TestImapAsync(
        MailboxConnection connection, string password, CancellationToken cancellationToken)
    {
        using var client = CreateImapClient();
        try
        {
            var connectOutcome = await ConnectImapAsync(client, connection, password, cancellationToken)
                .ConfigureAwait(false);
            if (connectOutcome != EmailOperationStatus.Success)
            {
                return connectOutcome;
            }

            // A successful login alone is not enough; the test also requires INBOX to open, just
            // as polling does.
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("IMAP-Verbindungstest erfolgreich.");
            return EmailOperationStatus.Success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on unchanged, not turned into a status; the finally block
            // still disconnects.
            throw;
        }
        catch (Exception exception)
        {
            var status = MailErrorClassifier.Classify(exception);
            _logger.LogWarning("IMAP-Verbindungstest fehlgeschlagen ({Status}, {ExceptionType}).",
                status, exception.GetType().Name);
            return status;
        }
        finally
        {
            // Runs on both success and failure so every test ends its server session before the
            // client is disposed.
            await DisconnectQuietlyAsync(client).ConfigureAwait(false);
        }
    }

    private async Task<EmailOperationStatus> TestSmtpAsync(
        MailboxConnection connection, string password, CancellationToken cancellationToken)
    {
        using var client = CreateSmtpClient();
        try
        {
            var connectOutcome = await ConnectSmtpAsync(client, connection, password, cancellationToken)
                .ConfigureAwait(false);
            if (connectOutcome == EmailOperationStatus.Success)
            {
                _logger.LogInformation("SMTP-Verbindungstest erfolgreich.");
            }

            // Connect and login failures already arrive as status values, so no catch is needed
            // here; only cancellation can escape.
            return connectOutcome;
        }
        finally
        {
            await DisconnectQuietlyAsync(client).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Baut die verschlüsselte IMAP-Verbindung auf, entfernt OAuth-Mechanismen und
    /// authentifiziert mit Benutzername und Passwort. Fehlschläge sind Zustände, keine
    /// Ausnahmen nach außen. Nicht abfangen: Abbruch — der Aufrufer räumt den Client auf.
    /// </summary>
    private async Task<EmailOperationStatus> ConnectImapAsync(
        ImapClient client, MailboxConnection connection, string password, CancellationToken cancellationToken)
    {
        try
        {
            await client.ConnectAsync(
                    connection.ImapHost,
                    connection.ImapPort,
                    MailTransportSecurity.ToSocketOptions(connection.ImapSecurity),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            var status = MailErrorClassifier.Classify(exception);
            _logger.LogWarning("IMAP: Verbindung fehlgeschlagen ({Status}, {ExceptionType}).",
                status, exception.GetType().Name);
            return status;
        }

        // Meldet der Server LOGINDISABLED, steht die Klartext-Anmeldung nicht zur Verfügung.
        var plainLoginAvailable = !client.Capabilities.HasFlag(ImapCapabilities.LoginDisabled);
        // This removes OAuth mechanisms from the client's list in place, so the following
        // AuthenticateAsync can no longer pick them.
        if (!MailTransportSecurity.PreparePasswordAuthentication(
                client.AuthenticationMechanisms, plainLoginAvailable))
        {
            return EmailOperationStatus.AuthenticationMethodNotSupported;
        }

        return await AuthenticateAsync(
                client, connection.Username, password, "IMAP", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Baut die verschlüsselte SMTP-Verbindung auf, entfernt OAuth-Mechanismen und
    /// authentifiziert mit Benutzername und Passwort. Fehlschläge sind Zustände, keine
    /// Ausnahmen nach außen. Nicht abfangen: Abbruch — der Aufrufer räumt den Client auf.
    /// </summary>
    private async Task<EmailOperationStatus> ConnectSmtpAsync(
        SmtpClient client, MailboxConnection connection, string password, CancellationToken cancellationToken)
    {
        try
        {
            await client.ConnectAsync(
                    connection.SmtpHost,
                    connection.SmtpPort,
                    MailTransportSecurity.ToSocketOptions(connection.SmtpSecurity),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            var status = MailErrorClassifier.Classify(exception);
            _logger.LogWarning("SMTP: Verbindung fehlgeschlagen ({Status}, {ExceptionType}).",
                status, exception.GetType().Name);
            return status;
        }

        // SMTP kennt keine Klartext-Anmeldung außerhalb von AUTH: maßgeblich sind allein
        // die angekündigten SASL-Mechanismen.
        var plainLoginAvailable = false;
        // A server that does not announce AUTH is reported as unsupported instead of trying a
        // login that would fail.
        if (!client.Capabilities.HasFlag(SmtpCapabilities.Authentication)
            || !MailTransportSecurity.PreparePasswordAuthentication(
                client.AuthenticationMechanisms, plainLoginAvailable))
        {
            return EmailOperationStatus.AuthenticationMethodNotSupported;
        }

        return await AuthenticateAsync(client, connection.Username, password, "SMTP", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Führt die SASL-Anmeldung mit Passwort aus.
    /// </summary>
    private async Task<EmailOperationStatus> AuthenticateAsync(
        MailService client, string username, string password, string protocol,
        CancellationToken cancellationToken)
    {
        try
        {
            // MailKit picks the mechanism from the list cleaned earlier; if none fits,
            // NotSupportedException is handled below.
            await client.AuthenticateAsync(username, password, cancellationToken).ConfigureAwait(false);
            return EmailOperationStatus.Success;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (NotSupportedException)
        {
            // Ein Server ohne Passwort-Anmeldung ist ein eigener Zustand und kein falsches
            // Passwort.
            _logger.LogWarning("{Protocol}: Der Server bietet keine Anmeldung mit Passwort an.", protocol);
            // This catch must stay before the general one; otherwise Classify would turn the case
            // into TlsError.
            return EmailOperationStatus.AuthenticationMethodNotSupported;
        }
        catch (Exception exception)
        {
            var status = MailErrorClassifier.Classify(exception);
            _logger.LogWarning("{Protocol}: Anmeldung fehlgeschlagen ({Status}, {ExceptionType}).",
                protocol, status, exception.GetType().Name);
            return status;
        }
    }

    /// <summary>
    /// Schließt die Verbindung höflich; das Abmelden selbst darf weder einen Ergebnisstatus
    /// verändern noch eine eigentliche Ausnahme verbergen.
    /// </summary>
    private async Task DisconnectQuietlyAsync(MailService client)
    {
        // Calling Disconnect on a client that never connected would only throw; the early return
        // avoids that.
        if (!client.IsConnected)
        {
            return;
        }

        try
        {
            // A separate 10-second limit keeps a hanging QUIT from delaying the caller; it ignores
            // the caller's token on purpose.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await client.DisconnectAsync(quit: true, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Debug level only: a failed disconnect must not hide the result already determined.
            _logger.LogDebug("Abmelden vom Mailserver fehlgeschlagen ({ExceptionType}).",
                exception.GetType().Name);
        }
    }
}

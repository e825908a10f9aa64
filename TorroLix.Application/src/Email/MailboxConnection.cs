using TorroLix.Application.Communications;
using TorroLix.Application.Security;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Email;

/// <summary>Die Verbindungsdaten eines Postfachs; das Passwort wird erst beim Verbinden aus dem Geheimnisspeicher gelesen.</summary>
public sealed record MailboxConnection(
    string ImapHost,
    int ImapPort,
    MailSecurityMode ImapSecurity,
    string SmtpHost,
    int SmtpPort,
    MailSecurityMode SmtpSecurity,
    string Username,
    SecretKey PasswordKey)
{
    public static MailboxConnection From(MailboxConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return new MailboxConnection(
            configuration.ImapHost, configuration.ImapPort, configuration.ImapSecurity,
            configuration.SmtpHost, configuration.SmtpPort, configuration.SmtpSecurity,
            configuration.Username, MailboxSecrets.PasswordKey);
    }
}

/// <summary>Die Ergebnisse der Verbindungsprüfung, getrennt für IMAP und SMTP.</summary>
public sealed record MailboxConnectionTestResult(EmailOperationStatus Imap, EmailOperationStatus Smtp);

/// <summary>Eine zu versendende Nachricht in reinem Text.</summary>
public sealed class OutboundEmailMessage
{
    public required string From { get; init; }

    public required string To { get; init; }

    public required string Subject { get; init; }

    public required string PlainTextBody { get; init; }

    public required string InternetMessageId { get; init; }

    public string? InReplyTo { get; init; }

    public IReadOnlyList<string> References { get; init; } = [];
}

/// <summary>Zeitgrenzen des Mailverkehrs.</summary>
public static class MailLimits
{
    /// <summary>Höchstdauer einer einzelnen IMAP- oder SMTP-Operation.</summary>
    public static TimeSpan OperationTimeout { get; } = TimeSpan.FromMinutes(1);

    /// <summary>Ein Versand, der so lange im Zustand „wird gesendet“ steht, gilt als unterbrochen.</summary>
    public static TimeSpan StaleSendingAfter { get; } = TimeSpan.FromMinutes(10);
}

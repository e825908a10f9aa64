namespace TorroLix.Domain.Communications;

/// <summary>
/// A snapshot of mailbox configuration: the address, the IMAP and SMTP endpoints with
/// their security modes, the user name and the authentication mode.
/// </summary>
public sealed record MailboxSettingsValues(
    string EmailAddress,
    string ImapHost,
    int ImapPort,
    MailSecurityMode ImapSecurity,
    string SmtpHost,
    int SmtpPort,
    MailSecurityMode SmtpSecurity,
    string Username,
    MailAuthenticationMode AuthenticationMode);

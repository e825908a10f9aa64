using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>
/// The configured mailbox: IMAP for reading, SMTP for sending. <see cref="SourceKey"/> is the
/// idempotency scope of imported messages; it gets a fresh value whenever the IMAP account
/// changes, so messages of the previous mailbox are never mistaken for already processed ones.
/// </summary>
public sealed class MailboxConfiguration
{
    /// <summary>Lowest TCP port accepted.</summary>
    public const int MinPort = 1;

    /// <summary>Highest TCP port accepted.</summary>
    public const int MaxPort = 65535;

    /// <summary>Maximum length of a username.</summary>
    public const int UsernameMaxLength = 320;

    private const string SourceKeyPrefix = "mailbox-";

    /// <summary>The address imported messages are addressed to.</summary>
    public string EmailAddress { get; private set; } = string.Empty;

    /// <summary>IMAP host name (lowercase, without protocol or port).</summary>
    public string ImapHost { get; private set; } = string.Empty;

    /// <summary>SMTP host name (lowercase, without protocol or port).</summary>
    public string SmtpHost { get; private set; } = string.Empty;

    /// <summary>IMAP/SMTP login name.</summary>
    public string Username { get; private set; } = string.Empty;

    /// <summary>Idempotency scope of the imported messages.</summary>
    public string SourceKey { get; private set; } = string.Empty;

    /// <summary>
    /// The private constructor leaves Create as the public way to build an instance, so identity
    /// and validation are always set together.
    /// </summary>
    private MailboxConfiguration()
    {
    }

    /// <summary>Identifies the configuration.</summary>
    public Guid Id { get; private set; }

    /// <summary>IMAP TCP port.</summary>
    public int ImapPort { get; private set; }

    /// <summary>IMAP transport protection.</summary>
    public MailSecurityMode ImapSecurity { get; private set; }

    /// <summary>SMTP TCP port.</summary>
    public int SmtpPort { get; private set; }

    /// <summary>SMTP transport protection.</summary>
    public MailSecurityMode SmtpSecurity { get; private set; }

    /// <summary>Authentication method of both channels.</summary>
    public MailAuthenticationMode AuthenticationMode { get; private set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTimeOffset CreatedAtUtc { get; private set; }

    /// <summary>Time of the last change (UTC).</summary>
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>Type-safe idempotency scope of the imported messages.</summary>
    public Common.SourceKey Source => Common.SourceKey.FromTrusted(SourceKey);

    /// <summary>All editable settings as one value.</summary>
    public MailboxSettingsValues Values => new(
        EmailAddress,
        ImapHost,
        ImapPort,
        ImapSecurity,
        SmtpHost,
        SmtpPort,
        SmtpSecurity,
        Username,
        AuthenticationMode);

    /// <summary>
    /// Creates a configuration with fresh identity (ID and source key).
    /// </summary>
    public static MailboxConfiguration Create(MailboxSettingsValues values, DateTimeOffset nowUtc)
    {
        // The timestamp is checked before validation because it seeds the ID, the source key and
        // both audit times.
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        MailboxSettingsValues normalized = Validate(values);

        // The ID and the source key are both derived from the same nowUtc.
        var configuration = new MailboxConfiguration
        {
            Id = Guard.NewId(nowUtc),
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc,
            SourceKey = NewSourceKey(nowUtc),
        };

        // Only the validated, canonical values are stored.
        configuration.Apply(normalized);

        return configuration;
    }

    /// <summary>
    /// Validates a prospective setting and returns it in canonical form (trimmed hosts,
    /// normalized email address). Rejects unknown modes and malformed hosts.
    /// </summary>
    public static MailboxSettingsValues Validate(MailboxSettingsValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        string? email = EmailAddresses.TryNormalize(values.EmailAddress)
            ?? throw new DomainRuleViolationException("Die E-Mail-Adresse des Postfachs ist ungültig.");

        string imapHost = Host(values.ImapHost, "Der IMAP-Server");
        int imapPort = Port(values.ImapPort, "Der IMAP-Port");
        MailSecurityMode imapSecurity = Security(values.ImapSecurity, "IMAP");

        string smtpHost = Host(values.SmtpHost, "Der SMTP-Server");
        int smtpPort = Port(values.SmtpPort, "Der SMTP-Port");
        MailSecurityMode smtpSecurity = Security(values.SmtpSecurity, "SMTP");

        string username = ValidUsername(values.Username);

        if (!Enum.IsDefined(values.AuthenticationMode))
        {
            throw new DomainRuleViolationException("Unbekanntes Anmeldeverfahren.");
        }

        return new MailboxSettingsValues(
            email,
            imapHost,
            imapPort,
            imapSecurity,
            smtpHost,
            smtpPort,
            smtpSecurity,
            username,
            values.AuthenticationMode);
    }

    /// <summary>
    /// Updates the configuration. A change of the IMAP account assigns a fresh source key —
    /// all identities (ID, sequence number, message ID) of the previous mailbox become
    /// meaningless, and idempotency must not assume they were processed.
    /// </summary>
    public MailboxConfigurationChange Update(MailboxSettingsValues values, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        MailboxSettingsValues normalized = Validate(values);

        // Record equality compares the canonical input with the current values. An unchanged
        // submission leaves UpdatedAtUtc and SourceKey untouched.
        if (normalized == Values)
        {
            return MailboxConfigurationChange.None;
        }

        // Account identity means the email address, IMAP host and username, compared
        // case-insensitively. Changes to ports, security, the SMTP host or the authentication mode
        // keep the source key. A case-only change to the username is still stored, but as a
        // Settings change.
        bool identityChanged = !string.Equals(normalized.EmailAddress, EmailAddress, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(normalized.ImapHost, ImapHost, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(normalized.Username, Username, StringComparison.OrdinalIgnoreCase);

        Apply(normalized);
        UpdatedAtUtc = nowUtc;

        if (!identityChanged)
        {
            return MailboxConfigurationChange.Settings;
        }

        // Assigned after Apply so the new key accompanies the new account values. It is never
        // reassigned for a non-identity change.
        SourceKey = NewSourceKey(nowUtc);

        return MailboxConfigurationChange.Identity;
    }

    /// <summary>
    /// The key is the prefix plus a time-ordered version 7 GUID in "N" format (32 hex digits, no
    /// hyphens), which makes it 40 characters long.
    /// </summary>
    private static string NewSourceKey(DateTimeOffset nowUtc)
        => Common.SourceKey
            .Create(SourceKeyPrefix + Guid.CreateVersion7(nowUtc).ToString("N"))
            .Value;

    private static string Host(string value, string displayName)
    {
        // 253 characters is the DNS limit for a host name. Lowercasing happens before the check,
        // so the stored host is always lowercase.
        string text = Guard.RequiredText(value, HostNames.MaxLength, displayName).ToLowerInvariant();

        if (!HostNames.IsValid(text))
        {
            throw new DomainRuleViolationException(
                $"{displayName} ist ungültig (nur Hostname, ohne Protokoll, Pfad oder Port).");
        }

        return text;
    }

    private static int Port(int value, string displayName)
    {
        // The range is inclusive, so 1 and 65535 pass and 0 is rejected.
        if (value is < MinPort or > MaxPort)
        {
            throw new DomainRuleViolationException($"{displayName} muss zwischen {MinPort} und {MaxPort} liegen.");
        }

        return value;
    }

    private static MailSecurityMode Security(MailSecurityMode value, string protocol)
    {
        // Enum.IsDefined rejects integers cast to the enum that have no named member.
        if (!Enum.IsDefined(value))
        {
            throw new DomainRuleViolationException($"Unbekannter Verschlüsselungsmodus für {protocol}.");
        }

        return value;
    }

    private static string ValidUsername(string value)
    {
        string text = Guard.RequiredText(value, UsernameMaxLength, "Der Benutzername");

        // Spaces are allowed, but control characters such as line breaks or tabs are rejected.
        if (text.Any(char.IsControl))
        {
            throw new DomainRuleViolationException("Der Benutzername darf keine Steuerzeichen enthalten.");
        }

        return text;
    }

    /// <summary>
    /// Apply does not touch SourceKey, Id or the timestamps. Callers set those according to whether
    /// the account identity changed.
    /// </summary>
    private void Apply(MailboxSettingsValues values)
    {
        EmailAddress = values.EmailAddress;
        ImapHost = values.ImapHost;
        ImapPort = values.ImapPort;
        ImapSecurity = values.ImapSecurity;
        SmtpHost = values.SmtpHost;
        SmtpPort = values.SmtpPort;
        SmtpSecurity = values.SmtpSecurity;
        Username = values.Username;
        AuthenticationMode = values.AuthenticationMode;
    }
}

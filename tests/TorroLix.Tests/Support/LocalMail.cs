/*
 * Test helpers that act as a mail client against a local server. They use IMAP over implicit TLS
 * on port 993 to empty or read an inbox, and SMTP with STARTTLS on port 587 to send plain-text
 * mail. Every account logs in with the one shared Password. Each call opens and disposes its own
 * connection, so no state carries over between calls. Settings describes the same two endpoints in
 * the domain's mailbox-settings shape.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TorroLix.Domain.Communications;

namespace TorroLix.Tests.Support;

/// <summary>The local mail server that stubs/mailserver/setup.sh starts, seen from a mail client.</summary>
public static class LocalMail
{
    public const string Password = "test-passwort";
    public const string Mailbox = "buchhaltung@torrolix.test";
    public const string Customer = "kunde@torrolix.test";

    /// <summary>
    /// The address is both the mailbox and the login name, matching how OpenAsync and SendAsync
    /// authenticate.
    /// </summary>
    public static MailboxSettingsValues Settings(string address = Mailbox) => new(
        address, "localhost", 993, MailSecurityMode.SslOnConnect, "localhost", 587, MailSecurityMode.StartTls, address, MailAuthenticationMode.Password);

    public static async Task ClearAsync(string user)
    {
        using var client = await OpenAsync(user);
        await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
        // An empty inbox has nothing to flag or expunge, so both round trips are skipped.
        if (client.Inbox.Count > 0)
        {
            // MinValue to MaxValue covers every UID, so one command flags all messages as deleted,
            // and silent mode asks for no flag updates back.
            await client.Inbox.AddFlagsAsync(new UniqueIdRange(UniqueId.MinValue, UniqueId.MaxValue), MessageFlags.Deleted, true);
            // Flagging alone keeps the messages, and only the expunge removes them.
            await client.Inbox.ExpungeAsync();
        }
    }

    public static async Task<IReadOnlyList<MimeMessage>> InboxAsync(string user)
    {
        using var client = await OpenAsync(user);
        // Read-only access keeps reading from changing the mailbox.
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var messages = new List<MimeMessage>();
        for (var i = 0; i < client.Inbox.Count; i++)
            messages.Add(await client.Inbox.GetMessageAsync(i));
        return messages;
    }

    public static async Task SendAsync(string from, string to, string subject, string text, string? inReplyTo = null)
    {
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        // A null value leaves out the In-Reply-To header, while a message id marks the mail as a
        // reply.
        message.InReplyTo = inReplyTo;
        using var client = new SmtpClient();
        await client.ConnectAsync("localhost", 587, SecureSocketOptions.StartTls);
        // The sender logs in as its own address, so from must be an account on the server.
        await client.AuthenticateAsync(from, Password);
        await client.SendAsync(message);
        await client.DisconnectAsync(true);
    }

    /// <summary>
    /// The caller owns the connected client and must dispose it, as both callers do with using.
    /// </summary>
    private static async Task<ImapClient> OpenAsync(string user)
    {
        var client = new ImapClient();
        await client.ConnectAsync("localhost", 993, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(user, Password);
        return client;
    }
}

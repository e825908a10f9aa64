/*
 * Reads new mail from an IMAP inbox over a client that is already connected and authenticated.
 * GetUidsAfterAsync lists the UIDs above a stored high-water mark. FetchAsync then loads envelope
 * and structure summaries for those UIDs and builds each message in turn, downloading only the
 * chosen text part. Cancellation passes through unchanged, and search or summary failures become
 * EmailTransportException. A bad body marks only that one message as unreadable. DisposeAsync logs
 * out under its own time limit and then disposes the client.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Email;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Email;

/// <summary>Inbox-Session auf einer authentifizierten IMAP-Verbindung; Zeitüberschreitungen und Abbruch durchweg organisieren, nichts hängen lassen.</summary>
internal sealed class ImapInboxSession : IInboxSession, IAsyncDisposable
{
    /// <summary>
    /// Caps the references, recipients and attachment entries kept per message; AttachmentCount
    /// still reports the uncapped total.
    /// </summary>
    private const int MaxListEntries = 50;
    /// <summary>
    /// Bodies whose reported size is above 2,097,152 bytes are not downloaded; exactly that size is
    /// still fetched.
    /// </summary>
    private const int MaxBodyBytes = 2 * 1024 * 1024;

    /// <summary>
    /// BodyStructure fills Body, TextBody, HtmlBody and Attachments; without it BuildAsync would
    /// see no Body and mark every message Unreadable.
    /// </summary>
    private static readonly MessageSummaryItems SummaryItems =
        MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope
        | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure
        | MessageSummaryItems.References;

    private readonly ImapClient _client;
    private readonly IMailFolder _inbox;
    private readonly ILogger<ImapInboxSession> _logger;

    public ImapInboxSession(ImapClient client, IMailFolder inbox, ILogger<ImapInboxSession> logger)
    {
        _client = client;
        _inbox = inbox;
        _logger = logger;
    }

    /// <summary>
    /// Every UniqueId built here pairs this value with the raw uid, so stored UIDs only make sense
    /// together with it.
    /// </summary>
    public uint UidValidity => _inbox.UidValidity;

    public async Task<IReadOnlyList<uint>> GetUidsAfterAsync(uint afterUid, CancellationToken cancellationToken)
    {
        // über der höchsten UID kann nichts mehr liegen: kein Befehl, afterUid + 1 liefe über
        if (afterUid == uint.MaxValue)
        {
            return [];
        }

        try
        {
            // Example: afterUid 41 searches 42:*.
            var range = new UniqueIdRange(new UniqueId(_inbox.UidValidity, afterUid + 1), UniqueId.MaxValue);
            var found = await _inbox.SearchAsync(SearchQuery.Uids(range), cancellationToken).ConfigureAwait(false);
            // The id > afterUid filter is required because an IMAP range n:* also matches the
            // highest UID when that UID is below n, so a mailbox topping out at 41 would report 41
            // again. Distinct and Order give a strictly ascending list.
            return found.Select(u => u.Id).Where(id => id > afterUid).Distinct().Order().ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Every other failure is wrapped with a classified kind so callers handle one
            // exception type.
            throw Transport(exception);
        }
    }

    public async Task<IReadOnlyList<InboundEmailMessage>> FetchAsync(
        IReadOnlyList<uint> uids, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uids);
        if (uids.Count == 0)
        {
            return [];
        }

        IList<IMessageSummary> summaries;
        try
        {
            var requested = uids.Select(uid => new UniqueId(_inbox.UidValidity, uid)).ToList();
            summaries = await _inbox.FetchAsync(requested, new FetchRequest(SummaryItems), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw Transport(exception);
        }

        var messages = new List<InboundEmailMessage>(summaries.Count);
        // Summaries without a valid UID are skipped, so the result can hold fewer entries than
        // uids.
        foreach (var summary in summaries.Where(s => s.UniqueId.IsValid))
        {
            // je Nachricht einzeln: ein Body, den der Server ablehnt, darf nicht den ganzen Abruf kosten.
            messages.Add(await BuildAsync(summary, cancellationToken).ConfigureAwait(false));
        }

        return messages;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Abmelden ist reine Aufräumarbeit und wird bewusst nicht mit dem letzten Takt zerschossen.
            if (_client.IsConnected)
            {
                // A fresh token, independent of the caller's, bounds the logout to ten seconds
                // even after the caller has cancelled.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _client.DisconnectAsync(true, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Logout failure is only logged, by exception type, so disposal itself never throws
            // from here.
            _logger.LogDebug("IMAP: Abmelden fehlgeschlagen ({ExceptionType}).", exception.GetType().Name);
        }
        finally
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// A missing or unparsable transfer encoding falls back to ContentEncoding.Default instead of
    /// throwing.
    /// </summary>
    private static ContentEncoding EncodingOf(string? transferEncoding) =>
        transferEncoding is not null && MimeKit.Utils.MimeUtils.TryParse(transferEncoding, out ContentEncoding encoding)
            ? encoding
            : ContentEncoding.Default;

    private static EmailTransportException Transport(Exception exception) =>
        new(MailErrorClassifier.Classify(exception), exception);

    /// <summary>
    /// Any missing envelope field becomes null or an empty list. From keeps only the first mailbox
    /// address, and both dates are converted to UTC.
    /// </summary>
    private static InboundEmailMessage Header(
        IMessageSummary summary,
        NormalizedContent content,
        IReadOnlyList<EmailAttachmentInfo> attachments,
        int attachmentCount)
    {
        var envelope = summary.Envelope;
        return new InboundEmailMessage
        {
            Uid = summary.UniqueId.Id,
            InternetMessageId = envelope?.MessageId,
            InReplyTo = envelope?.InReplyTo,
            References = summary.References?.Take(MaxListEntries).ToList() ?? [],
            From = envelope?.From?.Mailboxes.Select(m => m.Address).FirstOrDefault(),
            To = envelope?.To?.Mailboxes.Select(m => m.Address).Take(MaxListEntries).ToList() ?? [],
            Subject = envelope?.Subject,
            ServerReceivedAtUtc = summary.InternalDate?.ToUniversalTime(),
            HeaderDateUtc = envelope?.Date?.ToUniversalTime(),
            PlainTextBody = content.Text,
            ContentStatus = content.Status,
            AttachmentCount = attachmentCount,
            Attachments = attachments,
        };
    }

    /// <summary>Einzelabruf ohne IMAP-Paket: reicht für einfache, unmehrteilige und in einem Teil vorliegende Texte.</summary>
    private async Task<MimeEntity> FetchSinglePartTextAsync(UniqueId uid, BodyPartBasic part, CancellationToken cancellationToken)
    {
        // The buffer stays open because the MimeContent created below reads from it after this
        // method returns.
        var buffer = new MemoryStream();
        using (var stream = await _inbox.GetStreamAsync(uid, "TEXT", cancellationToken).ConfigureAwait(false))
        {
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        // Rewinds so the content is read from its first byte rather than from the end of the copy.
        buffer.Position = 0;
        // The subtype defaults to plain when the structure gives no content type. A charset is
        // copied only when it is non-empty.
        var text = new TextPart(part.ContentType?.MediaSubtype ?? "plain")
        {
            Content = new MimeContent(buffer, EncodingOf(part.ContentTransferEncoding))
        };
        if (part.ContentType?.Charset is { Length: > 0 } charset)
        {
            text.ContentType.Charset = charset;
        }

        return text;
    }

    private async Task<InboundEmailMessage> BuildAsync(IMessageSummary summary, CancellationToken cancellationToken)
    {
        // A missing body structure leaves no attachment list, and the message is reported
        // Unreadable just below.
        var allAttachments = summary.Body is null
            ? new List<BodyPartBasic>()
            : summary.Attachments.ToList();
        var attachments = allAttachments
            .Take(MaxListEntries)
            .Select(a => MimeTextNormalizer.Attachment(a.FileName, a.ContentType?.MimeType, a.Octets))
            .ToList();

        if (summary.Body is null)
        {
            return Header(summary, new NormalizedContent(null, MessageContentStatus.Unreadable), attachments, allAttachments.Count);
        }

        // Plain text wins over HTML. isPlain decides whether the fetched part goes into
        // Normalize's first or second argument.
        var isPlain = summary.TextBody is not null;
        var body = summary.TextBody ?? summary.HtmlBody;
        if (body is null)
        {
            return Header(summary, new NormalizedContent(null, MessageContentStatus.NoText), attachments, allAttachments.Count);
        }

        if (body.Octets > MaxBodyBytes)
        {
            return Header(summary, new NormalizedContent(null, MessageContentStatus.TooLarge), attachments, allAttachments.Count);
        }

        NormalizedContent content;
        try
        {
            // An empty PartSpecifier takes the single-part TEXT fetch; otherwise the part is
            // fetched by its specifier. The entity is disposed once normalization is done.
            using var entity = string.IsNullOrEmpty(body.PartSpecifier)
                ? await FetchSinglePartTextAsync(summary.UniqueId, body, cancellationToken).ConfigureAwait(false)
                : await _inbox.GetBodyPartAsync(summary.UniqueId, body, cancellationToken).ConfigureAwait(false);

            // A fetched entity that is not a TextPart cannot be normalized and counts as
            // Unreadable.
            content = entity is TextPart text
                ? isPlain ? MimeTextNormalizer.Normalize(text, null) : MimeTextNormalizer.Normalize(null, text)
                : new NormalizedContent(null, MessageContentStatus.Unreadable);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ImapCommandException or FormatException or ArgumentException)
        {
            // Command, format and argument errors affect only this message, and the loop in
            // FetchAsync continues with the next.
            _logger.LogWarning("IMAP: Inhalt einer Nachricht nicht lesbar ({ExceptionType}).", exception.GetType().Name);
            content = new NormalizedContent(null, MessageContentStatus.Unreadable);
        }
        catch (Exception exception)
        {
            // Any other error aborts the whole FetchAsync, and messages already built in that call
            // are not returned.
            throw Transport(exception);
        }

        return Header(summary, content, attachments, allAttachments.Count);
    }
}

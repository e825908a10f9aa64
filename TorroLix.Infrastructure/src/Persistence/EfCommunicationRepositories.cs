/*
 * Repositories over communication messages, drafts and mailbox settings, all working on the
 * DbContext they are given. Add methods only track new entities, and these reach the database on
 * the context's next SaveChanges. Single lookups return tracked entities that can be changed and
 * saved. The search methods read untracked, newest first, with the id as tie-breaker. Mailbox sync
 * state is loaded or created in one call. Active mailboxes are found in two steps: first the
 * eligible sync states are selected, then their configurations are loaded.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Common.Pagination;
using TorroLix.Application.Communications;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfCommunicationRepository : ICommunicationRepository
{
    private readonly TorroLixDbContext _context;

    public EfCommunicationRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(CommunicationMessage message)
    {
        _context.CommunicationMessages.Add(message);
    }

    public Task<CommunicationMessage?> GetByIdAsync(Guid messageId, CancellationToken cancellationToken)
    {
        return _context.CommunicationMessages.SingleOrDefaultAsync(m => m.Id == messageId, cancellationToken);
    }

    public Task<CommunicationMessage?> GetByExternalMessageIdAsync(
        MailboxId mailboxId,
        string externalMessageId,
        CancellationToken cancellationToken)
    {
        // A message is identified by mailbox plus external id, so the same external id in another
        // mailbox is a different row.
        return _context.CommunicationMessages.SingleOrDefaultAsync(
            m => m.MailboxId == mailboxId && m.ExternalMessageId == externalMessageId,
            cancellationToken);
    }

    public async Task<CommunicationMessage?> FindErrorNotificationForOriginalAsync(
        MailboxId mailboxId,
        OutgoingMailId originalOutgoingMailId,
        CancellationToken cancellationToken)
    {
        // Only incoming error notifications of this mailbox are considered, and the newest by
        // receipt time wins, with the higher id breaking ties. A notification matches if its
        // referenced outgoing mail id equals the original, or if its InReplyTo value equals the
        // original's underlying value.
        return await _context.CommunicationMessages
            .Where(message => message.MailboxId == mailboxId
                              && message.Direction == CommunicationDirection.Incoming
                              && message.Status == CommunicationMessageStatus.ErrorNotification)
            .OrderByDescending(message => message.ReceivedAtUtc)
            .ThenByDescending(message => message.Id)
            .FirstOrDefaultAsync(
                message => message.ReferencedOutgoingMailId == originalOutgoingMailId
                           || (message.InReplyTo != null && message.InReplyTo.Value == originalOutgoingMailId.Value),
                cancellationToken);
    }

    public async Task<PagedResult<CommunicationMessage>> SearchAsync(
        MailboxId? mailboxId,
        CommunicationDirection? direction,
        DateOnly? fromDate,
        DateOnly? toDate,
        string? querySanitized,
        PageRequest page,
        CancellationToken cancellationToken)
    {
        // Results are not tracked, so changing them does not affect the next save. The optional
        // filters below combine with AND.
        var query = _context.CommunicationMessages.AsNoTracking();

        if (mailboxId is not null)
        {
            query = query.Where(m => m.MailboxId == mailboxId);
        }

        if (direction is not null)
        {
            query = query.Where(m => m.Direction == direction);
        }

        if (fromDate is not null)
        {
            // Dates compare against the UTC calendar day of SentAtUtc, so a message sent at 01:30
            // with offset +02:00 counts for the previous day. Messages with no SentAtUtc drop out
            // as soon as either bound is given. Both bounds are inclusive.
            query = query.Where(m => m.SentAtUtc != null && DateOnly.FromDateTime(m.SentAtUtc.Value.UtcDateTime) >= fromDate);
        }

        if (toDate is not null)
        {
            query = query.Where(m => m.SentAtUtc != null && DateOnly.FromDateTime(m.SentAtUtc.Value.UtcDateTime) <= toDate);
        }

        if (!string.IsNullOrWhiteSpace(querySanitized))
        {
            // Blank or whitespace-only text is ignored. Otherwise messages without a sanitized
            // subject are excluded, and the subject must contain the text.
            query = query.Where(m =>
                m.SubjectSanitized != null && m.SubjectSanitized.Contains(querySanitized));
        }

        // Counted on the filtered query before paging, so this is the total of matches across all
        // pages.
        var total = await query.CountAsync(cancellationToken);

        // The sort falls back to ReceivedAtUtc for unsent messages. The id tie-break keeps the
        // order stable, so pages neither repeat nor skip rows.
        var items = await query
            .OrderByDescending(m => m.SentAtUtc ?? m.ReceivedAtUtc)
            .ThenByDescending(m => m.Id)
            .Skip(page.Skip)
            .Take(page.Take)
            .ToListAsync(cancellationToken);

        // Pages are rounded up, e.g. 45 matches with Take 20 give 3 pages. A Take of zero or less
        // yields 0 pages instead of dividing by zero.
        var totalPages = page.Take <= 0 ? 0 : (int)Math.Ceiling(total / (double)page.Take);

        return new PagedResult<CommunicationMessage>(items, total, page.NormalizedPageIndex, page.Take, totalPages);
    }

    /// <summary>
    /// Applies the same mailbox, direction and date filters and the same ordering as SearchAsync,
    /// but has no subject filter and no paging, so every match comes back untracked.
    /// </summary>
    public async Task<IReadOnlyList<CommunicationMessage>> GetAllAndSearchAsync(
        MailboxId? mailboxId,
        CommunicationDirection? direction,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        var query = _context.CommunicationMessages.AsNoTracking();

        if (mailboxId is not null)
        {
            query = query.Where(m => m.MailboxId == mailboxId);
        }

        if (direction is not null)
        {
            query = query.Where(m => m.Direction == direction);
        }

        if (fromDate is not null)
        {
            query = query.Where(m => m.SentAtUtc != null && DateOnly.FromDateTime(m.SentAtUtc.Value.UtcDateTime) >= fromDate);
        }

        if (toDate is not null)
        {
            query = query.Where(m => m.SentAtUtc != null && DateOnly.FromDateTime(m.SentAtUtc.Value.UtcDateTime) <= toDate);
        }

        return await query
            .OrderByDescending(m => m.SentAtUtc ?? m.ReceivedAtUtc)
            .ThenByDescending(m => m.Id)
            .ToListAsync(cancellationToken);
    }

    public Task<bool> AnyForCustomerAsync(CustomerId customerId, CancellationToken cancellationToken)
    {
        return _context.CommunicationMessages.AnyAsync(m => m.CustomerId == customerId, cancellationToken);
    }

    public Task<bool> AnyForInvoiceAsync(InvoiceId invoiceId, CancellationToken cancellationToken)
    {
        return _context.CommunicationMessages.AnyAsync(m => m.InvoiceId == invoiceId, cancellationToken);
    }

    public Task<bool> AnyIncomingFromRecipientAsync(
        EmailRecipient recipient,
        CancellationToken cancellationToken)
    {
        // A null recipient throws. Only incoming messages with a sender whose address value equals
        // the recipient's count.
        ArgumentNullException.ThrowIfNull(recipient);

        return _context.CommunicationMessages.AnyAsync(
            message => message.Direction == CommunicationDirection.Incoming
                && message.FromRecipient != null
                && message.FromRecipient.EmailAddress.Value == recipient.EmailAddress.Value,
            cancellationToken);
    }
}

internal sealed class EfCommunicationDraftRepository : ICommunicationDraftRepository
{
    private readonly TorroLixDbContext _context;

    public EfCommunicationDraftRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(CommunicationDraft draft)
    {
        _context.CommunicationDrafts.Add(draft);
    }

    public Task<CommunicationDraft?> GetByIdAsync(Guid draftId, CancellationToken cancellationToken)
    {
        // The draft is loaded with its recipients, so callers get the recipient collection with
        // the draft.
        return _context.CommunicationDrafts
            .Include(d => d.Recipients)
            .SingleOrDefaultAsync(d => d.Id == draftId, cancellationToken);
    }
}

internal sealed class EfMailboxRepository : IMailboxRepository
{
    private readonly TorroLixDbContext _context;

    public EfMailboxRepository(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(MailboxConfiguration configuration)
    {
        _context.MailboxConfigurations.Add(configuration);
    }

    public Task<MailboxConfiguration?> GetByIdAsync(MailboxId mailboxId, CancellationToken cancellationToken)
    {
        return _context.MailboxConfigurations.SingleOrDefaultAsync(m => m.Id == mailboxId, cancellationToken);
    }

    /// <summary>
    /// Returns the stored sync state, or a new one that is only tracked as added and is persisted
    /// by the next SaveChanges.
    /// </summary>
    public async Task<MailboxSyncState> GetOrCreateSyncStateAsync(MailboxId mailboxId, CancellationToken cancellationToken)
    {
        var state = await _context.MailboxSyncStates
            .SingleOrDefaultAsync(s => s.MailboxId == mailboxId, cancellationToken);

        if (state is null)
        {
            // The non-public static MailboxSyncState.Create is invoked through reflection, with
            // the mailbox id as its only argument.
            var method = typeof(MailboxSyncState).GetMethod(nameof(MailboxSyncState.Create), BindingFlags.Static | BindingFlags.NonPublic);
            var instance = (MailboxSyncState)method!.Invoke(null, new object[] { mailboxId })!;
            _context.MailboxSyncStates.Add(instance);
            return instance;
        }

        return state;
    }

    public async Task<IReadOnlyList<MailboxConfiguration>> GetActiveMailboxesAsync(CancellationToken cancellationToken)
    {
        // Eligible mailboxes have auto-polling enabled, a scheduled next poll and no sync running.
        // A mailbox without a sync state is never returned.
        var ids = await _context.MailboxSyncStates
            .Where(state => state.AutoPollEnabled
                && state.NextAutoPollAtUtc != null
                && !state.SyncInProgress)
            .Select(state => state.MailboxId)
            .ToListAsync(cancellationToken);

        // With no eligible ids, the second query is skipped.
        if (ids.Count == 0)
        {
            return [];
        }

        return await _context.MailboxConfigurations
            .Where(m => ids.Contains(m.Id))
            .OrderBy(m => m.DisplayName)
            .ToListAsync(cancellationToken);
    }
}

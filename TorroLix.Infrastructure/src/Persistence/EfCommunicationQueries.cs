/*
 * Reads stored communication messages for a list view and a detail view. Each call opens its own
 * short-lived, no-tracking context from the factory. Both paths turn a message into a private Row
 * and fetch the customer name and invoice number of linked receivable cases in one joined query.
 * They then build the list item through ToItem, which derives the review flag from CanResolve and
 * the caller's time. Most list filters run in the database, but NeedsReview is applied in memory,
 * because the flag exists only after ToItem has computed it.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Communications;
using TorroLix.Application.Email;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>Lesender Nachrichten-Zugriff.</summary>
internal sealed class EfCommunicationQueries : ICommunicationQueries
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so concurrent calls on
    /// one instance never share a context.
    /// </summary>
    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;

    public EfCommunicationQueries(IDbContextFactory<TorroLixDbContext> contextFactory)
    {
        // A null factory fails here at construction rather than on the first query.
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>Liefert die Nachrichtenliste für einen Filter.</summary>
    /// <param name="filter">Listenfilter.</param>
    /// <param name="nowUtc">Serverzeit; damit wird bestimmt, ob eine hängende Zustellung nach
    /// <c>MailLimits.StaleSendingAfter</c> als auflösbar gilt.</param>
    /// <param name="cancellationToken">Abbruch.</param>
    /// <returns>Zeilen eines Filters sortiert nach Datum (absteigend, Tie-Breaker Id).</returns>
    public async Task<IReadOnlyList<CommunicationListItem>> GetListAsync(
        CommunicationFilter filter,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // The context is disposed only when the method returns, after LoadCasesAsync has reused it
        // for the case lookup.
        await using TorroLixDbContext context = await _contextFactory
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        IQueryable<CommunicationMessage> query = context.CommunicationMessages.AsNoTracking();
        // NeedsReview passes everything through here, since the flag is no column and is filtered
        // at the later step. Unassigned also requires Inbound, so an outbound message without a
        // case never appears under that filter.
        query = filter switch
        {
            CommunicationFilter.All => query,
            CommunicationFilter.Unassigned => query.Where(m => m.Direction == CommunicationDirection.Inbound && m.ReceivableCaseId == null),
            CommunicationFilter.Assigned => query.Where(m => m.ReceivableCaseId != null),
            CommunicationFilter.Inbound => query.Where(m => m.Direction == CommunicationDirection.Inbound),
            CommunicationFilter.Outbound => query.Where(m => m.Direction == CommunicationDirection.Outbound),
            CommunicationFilter.NeedsReview => query,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Unbekannter Filter."),
        };

        // Only the Row columns are selected. The whole filtered set is loaded into memory with no
        // paging, so it can grow with the number of messages.
        List<Row> rows = await query
            .Select(m => new Row(
                m.Id,
                m.Direction,
                m.ReceivedOrSentAtUtc,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.ReceivableCaseId,
                m.AssignmentSource,
                m.CorrelationReason,
                m.CorrelationCandidateCount,
                m.DeliveryStatus,
                m.ContentStatus,
                m.AttachmentCount,
                m.UpdatedAtUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // OfType drops messages without a case, and Distinct sends each case id once. With no
        // linked messages, LoadCasesAsync returns an empty map without querying.
        IReadOnlyDictionary<Guid, CaseInfo> cases = await LoadCasesAsync(
            context,
            rows.Select(r => r.CaseId).OfType<Guid>().Distinct().ToList(),
            cancellationToken).ConfigureAwait(false);

        // The sequence is lazy, so ToItem runs once per row only when the final ToList
        // materialises it.
        IEnumerable<CommunicationListItem> items = rows.Select(r => ToItem(r, cases, nowUtc));
        if (filter == CommunicationFilter.NeedsReview)
        {
            // Only rows that ToItem flagged for review remain, so this filter always costs a full
            // load of all messages.
            items = items.Where(i => i.NeedsReview);
        }

        // Sorting happens in memory after filtering. When two messages share a timestamp, the
        // descending Id gives them a fixed order, so repeated calls list them the same way.
        return items
            .OrderByDescending(i => i.AtUtc)
            .ThenByDescending(i => i.MessageId)
            .ToList();
    }

    /// <summary>Volle Mail inkl. Anhangsliste.</summary>
    public async Task<CommunicationDetail?> GetDetailAsync(
        Guid messageId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using TorroLixDbContext context = await _contextFactory
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Include loads the attachments for the metadata list. SingleOrDefaultAsync throws if more
        // than one row matches the id.
        CommunicationMessage? message = await context.CommunicationMessages
            .AsNoTracking()
            .Include(m => m.Attachments)
            .SingleOrDefaultAsync(m => m.Id == messageId, cancellationToken)
            .ConfigureAwait(false);
        if (message is null)
        {
            // An unknown id yields null rather than an exception.
            return null;
        }

        // The same Row shape as in the list is built by hand, so the summary here matches the list
        // entry for the same message.
        Row row = new(
            message.Id,
            message.Direction,
            message.ReceivedOrSentAtUtc,
            message.Sender,
            message.Recipients,
            message.Subject,
            message.ReceivableCaseId,
            message.AssignmentSource,
            message.CorrelationReason,
            message.CorrelationCandidateCount,
            message.DeliveryStatus,
            message.ContentStatus,
            message.AttachmentCount,
            message.UpdatedAtUtc);

        // The collection expression holds either the single case id or nothing. The empty case
        // skips the database lookup.
        IReadOnlyDictionary<Guid, CaseInfo> cases = await LoadCasesAsync(
            context,
            message.ReceivableCaseId is Guid caseId ? [caseId] : [],
            cancellationToken).ConfigureAwait(false);

        // CanResolveDelivery uses the same nowUtc as the summary, so it agrees with the summary's
        // review flag.
        return new CommunicationDetail
        {
            Summary = ToItem(row, cases, nowUtc),
            Sender = message.Sender,
            Recipients = message.Recipients,
            HeaderDateUtc = message.HeaderDateUtc,
            Body = message.NormalizedBody,
            Attachments = message.Attachments
                .Select(a => new AttachmentMetadata(a.FileName, a.ContentType, a.SizeBytes))
                .ToList(),
            FailureReason = message.FailureReason,
            CanResolveDelivery = CanResolve(message.DeliveryStatus, message.UpdatedAtUtc, nowUtc),
        };
    }

    /// <summary>
    /// DeliveryUnknown can always be resolved. Sending can be resolved only once it has not been updated for
    /// at least StaleSendingAfter; the boundary counts, because the test is &gt;=. For example, if
    /// it was updated at 10:00 and StaleSendingAfter is 15 minutes, it becomes resolvable at
    /// exactly 10:15. A null status, as on inbound mail, never matches.
    /// </summary>
    private static bool CanResolve(OutboundDeliveryStatus? status, DateTimeOffset updatedAtUtc, DateTimeOffset nowUtc) =>
        status == OutboundDeliveryStatus.DeliveryUnknown
        || (status == OutboundDeliveryStatus.Sending && nowUtc - updatedAtUtc >= MailLimits.StaleSendingAfter);

    /// <summary>
    /// Maps one Row to a list item, taking name and invoice number from the preloaded case map
    /// instead of querying per row.
    /// </summary>
    private static CommunicationListItem ToItem(Row row, IReadOnlyDictionary<Guid, CaseInfo> cases, DateTimeOffset nowUtc)
    {
        // @case stays null when the message has no case, or when the case is missing from the map.
        // That happens when its invoice or customer row is absent, because the lookup uses inner
        // joins. Such a message then shows no customer name or invoice number.
        CaseInfo? @case = row.CaseId is Guid caseId && cases.TryGetValue(caseId, out CaseInfo? found)
            ? found
            : null;

        // A message needs review if its delivery can be resolved, if its content status is
        // Truncated, TooLarge or Unreadable, or if it is still unassigned after an ambiguous
        // correlation. An ambiguous reason on an assigned message does not count.
        bool needsReview = CanResolve(row.DeliveryStatus, row.UpdatedAtUtc, nowUtc)
            || row.ContentStatus is MessageContentStatus.Truncated or MessageContentStatus.TooLarge or MessageContentStatus.Unreadable
            || (row.CaseId is null && row.CorrelationReason is MailCorrelationReason.AmbiguousThread or MailCorrelationReason.AmbiguousInvoiceNumber
                or MailCorrelationReason.SenderHasMultipleOpenCases or MailCorrelationReason.SenderMatchesMultipleCustomers);

        // For inbound mail the counterpart is the sender. For any other direction it is the whole
        // recipients string.
        return new CommunicationListItem
        {
            MessageId = row.Id,
            Direction = row.Direction,
            AtUtc = row.AtUtc,
            Counterpart = row.Direction == CommunicationDirection.Inbound ? row.Sender : row.Recipients,
            Subject = row.Subject,
            ReceivableCaseId = row.CaseId,
            CustomerName = @case?.CustomerName,
            InvoiceNumber = @case?.InvoiceNumber,
            AssignmentSource = row.AssignmentSource,
            CorrelationReason = row.CorrelationReason,
            CandidateCount = row.CandidateCount,
            DeliveryStatus = row.DeliveryStatus,
            ContentStatus = row.ContentStatus,
            AttachmentCount = row.AttachmentCount,
            NeedsReview = needsReview,
        };
    }

    /// <summary>ReceivableCase → Invoice.InvoiceNumber + Customer.Name.</summary>
    private static async Task<IReadOnlyDictionary<Guid, CaseInfo>> LoadCasesAsync(
        TorroLixDbContext context,
        IReadOnlyCollection<Guid> caseIds,
        CancellationToken cancellationToken)
    {
        // Returning early avoids a database round trip for an empty id list.
        if (caseIds.Count == 0)
        {
            return new Dictionary<Guid, CaseInfo>();
        }

        // The ids are copied into a list whose Contains acts as the id filter in the translated
        // query.
        List<Guid> ids = caseIds.ToList();
        // Case joins invoice on InvoiceId, and invoice joins customer on CustomerId. The result is
        // a map from case id to customer name and invoice number.
        return await context.ReceivableCases.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Join(
                context.Invoices,
                c => c.InvoiceId,
                i => i.Id,
                (c, i) => new { c.Id, i.InvoiceNumber, i.CustomerId })
            .Join(
                context.Customers,
                x => x.CustomerId,
                k => k.Id,
                (x, k) => new { x.Id, x.InvoiceNumber, k.Name })
            .ToDictionaryAsync(
                x => x.Id,
                x => new CaseInfo(x.Name, x.InvoiceNumber),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Projektionszeile einer Nachricht für Liste und Detail.</summary>
    private sealed record Row(
        Guid Id,
        CommunicationDirection Direction,
        DateTimeOffset AtUtc,
        string Sender,
        string Recipients,
        string Subject,
        Guid? CaseId,
        CommunicationAssignmentSource? AssignmentSource,
        MailCorrelationReason? CorrelationReason,
        int CandidateCount,
        OutboundDeliveryStatus? DeliveryStatus,
        MessageContentStatus ContentStatus,
        int AttachmentCount,
        DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// Customer name and invoice number for one receivable case, as read by ToItem.
    /// </summary>
    private sealed record CaseInfo(string CustomerName, string InvoiceNumber);
}

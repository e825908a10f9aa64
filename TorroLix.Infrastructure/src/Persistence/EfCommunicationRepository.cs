/*
 * Implements the communication repository over the EF Core context. It stages new messages, loads
 * a message with its attachments, and answers batch lookups: which external ids already exist,
 * which inbound messages match given internet message ids, which outbound sends are stale, which
 * sent mail maps to a receivable case, and which customer and case contacts exist. Add only
 * registers the entity with the context, so nothing is written until that context is saved. Some
 * queries finish their filtering or mapping in memory after the database read.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Communications;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfCommunicationRepository(TorroLixDbContext context) : ICommunicationRepository
{
    public void Add(CommunicationMessage message) => context.CommunicationMessages.Add(message);

    /// <summary>
    /// Returns null when no message has the id. SingleOrDefaultAsync throws if more than one row
    /// matches.
    /// </summary>
    public Task<CommunicationMessage?> GetByIdAsync(Guid messageId, CancellationToken cancellationToken) =>
        context.CommunicationMessages
            .Include(m => m.Attachments)
            .SingleOrDefaultAsync(m => m.Id == messageId, cancellationToken);

    public async Task<IReadOnlySet<string>> GetExistingExternalIdsAsync(
        string sourceKey,
        IReadOnlyCollection<string> externalMessageIds,
        CancellationToken cancellationToken)
    {
        // Returns only the requested ids already stored under this source key, so ids not yet
        // imported are absent from the set. Matching is ordinal: ids differing only in case count
        // as different. Duplicate input ids collapse into one entry.
        var ids = externalMessageIds.ToList();
        return (await context.CommunicationMessages
                .Where(m => m.ExternalSourceKey == sourceKey
                            && m.ExternalMessageId != null
                            && ids.Contains(m.ExternalMessageId))
                .Select(m => m.ExternalMessageId!)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);
    }

    public async Task<IReadOnlyList<ResyncCandidate>> GetResyncCandidatesAsync(
        IReadOnlyCollection<string> internetMessageIds,
        CancellationToken cancellationToken)
    {
        // Only inbound messages are read, without tracking. Several stored rows may share one
        // internet message id, and each becomes its own candidate. The null-forgiving operator
        // relies on the null filter in the query.
        var ids = internetMessageIds.ToList();
        return (await context.CommunicationMessages
                .AsNoTracking()
                .Where(m => m.Direction == CommunicationDirection.Inbound
                            && m.InternetMessageId != null
                            && ids.Contains(m.InternetMessageId))
                .Select(m => new
                {
                    m.InternetMessageId,
                    m.ReceivedOrSentAtUtc,
                    m.Sender,
                    m.Subject,
                    m.NormalizedBody,
                    m.ContentStatus,
                    m.AttachmentCount,
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .Select(r => new ResyncCandidate(
                r.InternetMessageId!,
                r.ReceivedOrSentAtUtc,
                r.Sender,
                r.Subject,
                r.NormalizedBody,
                r.ContentStatus,
                r.AttachmentCount))
            .ToList();
    }

    public async Task<IReadOnlyList<CommunicationMessage>> GetSendingStartedBeforeAsync(
        DateTimeOffset startedBeforeUtc,
        CancellationToken cancellationToken)
    {
        // SQLite cannot translate a DateTimeOffset comparison, so the
        // staleness predicate is applied client-side over the small set of
        // in-flight (DeliveryStatus == Sending) outbound messages.
        var pending = await context.CommunicationMessages
            .Where(m => m.Direction == CommunicationDirection.Outbound
                        && m.DeliveryStatus == OutboundDeliveryStatus.Sending)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The cutoff is inclusive and UpdatedAtUtc stands in for when sending began. With a cutoff
        // of 10:00, messages updated at 9:50 and 10:00 are both returned, 9:50 first. A message
        // updated at 10:01 is left out. The entities are tracked, so changes to them are saved
        // with the context.
        return pending
            .Where(m => m.UpdatedAtUtc <= startedBeforeUtc)
            .OrderBy(m => m.UpdatedAtUtc)
            .ToList();
    }

    public async Task<IReadOnlyDictionary<string, Guid>> GetOutgoingMessageCasesAsync(
        IReadOnlyCollection<string> internetMessageIds,
        CancellationToken cancellationToken)
    {
        var ids = internetMessageIds.ToList();
        // Failed or draft outbound messages are excluded, so only mail that was sent, is being
        // sent, or has an unclear outcome can link a reply to its case.
        var rows = await context.CommunicationMessages
            .Where(m => m.Direction == CommunicationDirection.Outbound
                        && m.InternetMessageId != null
                        && m.ReceivableCaseId != null
                        && ids.Contains(m.InternetMessageId)
                        && (m.DeliveryStatus == OutboundDeliveryStatus.Sending
                            || m.DeliveryStatus == OutboundDeliveryStatus.Sent
                            || m.DeliveryStatus == OutboundDeliveryStatus.DeliveryUnknown))
            .Select(m => new { m.InternetMessageId, m.ReceivableCaseId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // An id whose rows point to more than one case is dropped as ambiguous. If id X has two
        // rows both on case A, X maps to A. If its rows are on cases A and B, X is omitted.
        // Requested ids with no qualifying row are simply missing from the result.
        return rows
            .GroupBy(r => r.InternetMessageId!, StringComparer.Ordinal)
            .Where(g => g.Select(r => r.ReceivableCaseId).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().ReceivableCaseId!.Value, StringComparer.Ordinal);
    }

    public async Task<(IReadOnlyList<CorrelationCustomer> CustomerContacts, IReadOnlyList<CorrelationCase> CaseContacts)>
        GetCorrelationDataAsync(CancellationToken cancellationToken)
    {
        // Customers without an email are skipped, which is why the email can be read with the
        // null-forgiving operator below.
        var customers = await context.Customers.AsNoTracking()
            .Where(c => c.Email != null)
            .Select(c => new { c.Id, c.Email })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // An inner join, so a case whose invoice is not found is left out entirely.
        var cases = await context.ReceivableCases.AsNoTracking()
            .Join(
                context.Invoices,
                c => c.InvoiceId,
                i => i.Id,
                (c, i) => new
                {
                    c.Id,
                    i.CustomerId,
                    i.InvoiceNumber,
                    InvoiceStatus = i.Status,
                    c.Status,
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The last case argument is true only when the invoice is not Paid and the case is not
        // Closed. An unpaid invoice on a closed case gives false.
        return (
            customers.Select(c => new CorrelationCustomer(c.Id, c.Email!)).ToList(),
            cases.Select(c => new CorrelationCase(
                c.Id,
                c.CustomerId,
                c.InvoiceNumber,
                c.InvoiceStatus != InvoiceStatus.Paid && c.Status != ReceivableStatus.Closed)).ToList());
    }
}

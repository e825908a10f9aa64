/*
 * Serves the receivable work queue and the single-case detail view from short-lived contexts
 * created by the factory. The work queue loads every case, open follow-up, invoice and customer
 * into memory and joins them there with dictionaries and a lookup, passing each case to ToRecord.
 * The detail view loads one case with its follow-ups and events, then its invoice and customer,
 * and derives overdue days, block reason and version against the caller's today.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="IReceivableQueries"/> over <see cref="TorroLixDbContext"/>. Each read
/// materializes from a fresh context — no tracking, no transaction, no save; pure read.
/// </summary>
internal sealed class EfReceivableQueries : IReceivableQueries
{
    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;

    public EfReceivableQueries(IDbContextFactory<TorroLixDbContext> contextFactory)
    {
        // Rejects a missing factory at construction, before any read is attempted.
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<ReceivableWorkQueueRecord>> GetWorkQueueRecordsAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // All cases are read; filtering and ordering happen in memory below.
        var cases = await context.ReceivableCases.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);

        var openFollowUps = await context.Set<FollowUp>().AsNoTracking()
            .Where(f => f.Status == FollowUpStatus.Open)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // A lookup returns an empty sequence for a missing key, so followUps[c.Id] gives a case
        // with no open follow-ups an empty list instead of throwing.
        var followUps = openFollowUps.ToLookup(f => f.ReceivableCaseId);

        var invoices = await context.Invoices.AsNoTracking().ToDictionaryAsync(i => i.Id, cancellationToken).ConfigureAwait(false);
        var customers = await context.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, cancellationToken).ConfigureAwait(false);

        // Only expose cases whose invoice still exists.
        return cases
            .Where(c => invoices.ContainsKey(c.InvoiceId))
            .OrderBy(c => c.Id)
            .Select(c => ToRecord(c, invoices[c.InvoiceId], customers, followUps[c.Id]))
            .ToList();
    }

    public async Task<ReceivableDetail?> GetDetailAsync(
        Guid receivableCaseId,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // AsSplitQuery loads FollowUps and Events in separate SQL queries instead of one join that
        // would repeat the case row for every follow-up and event pairing.
        var receivableCase = await context.ReceivableCases
            .AsNoTracking()
            .Include(c => c.FollowUps)
            .Include(c => c.Events)
            .AsSplitQuery()
            .SingleOrDefaultAsync(c => c.Id == receivableCaseId, cancellationToken)
            .ConfigureAwait(false);
        // Null lets the caller tell an unknown case id apart; the invoice and customer loads below
        // use SingleAsync and throw if either row is missing, unlike the work queue, which skips
        // or blanks them.
        if (receivableCase is null)
        {
            return null;
        }

        var invoice = await context.Invoices
            .AsNoTracking()
            .SingleAsync(i => i.Id == receivableCase.InvoiceId, cancellationToken)
            .ConfigureAwait(false);
        var customer = await context.Customers
            .AsNoTracking()
            .SingleAsync(c => c.Id == invoice.CustomerId, cancellationToken)
            .ConfigureAwait(false);

        // today feeds both GetDaysOverdue and GetBlockReason, so one date drives the overdue count
        // and the block reason; Include loads every follow-up, hence the IsOpen filter, and events
        // tied on OccurredAtUtc are ordered by Id so the timeline is stable.
        return new ReceivableDetail
        {
            ReceivableCaseId = receivableCase.Id,
            CustomerName = customer.Name,
            CustomerEmail = customer.Email,
            ExternalCustomerId = customer.ExternalCustomerId,
            InvoiceNumber = invoice.InvoiceNumber,
            ExternalInvoiceId = invoice.ExternalInvoiceId,
            InvoiceDate = invoice.InvoiceDate,
            DueDate = invoice.DueDate,
            DaysOverdue = invoice.GetDaysOverdue(today),
            OriginalAmount = invoice.OriginalAmount,
            OpenAmount = invoice.OpenAmount,
            InvoiceStatus = invoice.Status,
            CaseStatus = receivableCase.Status,
            PausedUntil = receivableCase.PausedUntil,
            CollectionBlock = CollectionPolicy.GetBlockReason(invoice, receivableCase, today),
            SourceStatus = invoice.SourceStatus,
            MissingFromSourceSinceUtc = invoice.MissingFromSourceSinceUtc,
            OpenFollowUps = receivableCase.FollowUps
                .Where(f => f.IsOpen)
                .OrderBy(f => f.DueDate)
                .Select(f => new FollowUpItem(f.Id, f.Reason, f.DueDate))
                .ToList(),
            Timeline = receivableCase.Events
                .OrderBy(e => e.OccurredAtUtc)
                .ThenBy(e => e.Id)
                .Select(e => new TimelineEntry(e.OccurredAtUtc, e.Type, e.Summary, e.ActorType))
                .ToList(),
            Version = ReceivableCaseVersion.Of(invoice, receivableCase)
        };
    }

    /// <summary>
    /// A customer missing from the dictionary yields an empty name rather than an exception;
    /// follow-ups are sorted by due date then Id, so two due the same day keep a fixed order.
    /// </summary>
    private static ReceivableWorkQueueRecord ToRecord(
        ReceivableCase receivableCase,
        Invoice invoice,
        IReadOnlyDictionary<Guid, Customer> customers,
        IEnumerable<FollowUp> openFollowUps)
    {
        return new ReceivableWorkQueueRecord(
            receivableCase.Id,
            customers.TryGetValue(invoice.CustomerId, out var customer) ? customer.Name : string.Empty,
            invoice.InvoiceNumber,
            invoice.OpenAmount,
            invoice.DueDate,
            invoice.Status,
            receivableCase.Status,
            receivableCase.PausedUntil,
            invoice.MissingFromSourceSinceUtc,
            openFollowUps
                .OrderBy(f => f.DueDate)
                .ThenBy(f => f.Id)
                .Select(f => new FollowUpItem(f.Id, f.Reason, f.DueDate))
                .ToList());
    }
}

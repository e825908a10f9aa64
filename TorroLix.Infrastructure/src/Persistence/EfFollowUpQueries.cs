/*
 * Builds the follow-up work list by chaining three inner joins from follow-ups to their receivable
 * case, the case's invoice and the invoice's customer, then turning each flat row into a
 * FollowUpWorkListRecord in memory. Each call opens and disposes its own context from the factory,
 * so nothing it reads is tracked or shared with other calls.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="IFollowUpQueries"/> over <see cref="TorroLixDbContext"/>. Loads follow-ups
/// joined to their receivable case, invoice and customer, in a fresh context —
/// no tracking, no transaction, no save; pure read. Only necessary columns are materialized.
/// </summary>
internal sealed class EfFollowUpQueries : IFollowUpQueries
{
    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;

    public EfFollowUpQueries(IDbContextFactory<TorroLixDbContext> contextFactory)
    {
        // Fails at construction rather than at the first query when the factory is missing.
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Completed and cancelled follow-ups are returned only when includeClosed is true.
    /// </summary>
    public async Task<IReadOnlyList<FollowUpWorkListRecord>> GetFollowUpsAsync(
        bool includeClosed,
        CancellationToken cancellationToken)
    {
        // await using disposes the context when the method returns, including when the query
        // throws or is cancelled.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Because these are inner joins, a follow-up whose case, invoice or customer row is
        // missing is dropped from the list rather than returned with blanks; with includeClosed
        // true the filter passes every status. No OrderBy is applied, so the row order is whatever
        // the database returns.
        var followUps = await context.FollowUps
            .AsNoTracking()
            .Where(fu => includeClosed || fu.Status == FollowUpStatus.Open)
            .Join(
                context.ReceivableCases.AsNoTracking(),
                fu => fu.ReceivableCaseId,
                c => c.Id,
                (fu, c) => new
                {
                    fu.Id,
                    fu.ReceivableCaseId,
                    fu.Reason,
                    fu.Status,
                    fu.DueDate,
                    fu.CompletedAtUtc,
                    c.InvoiceId,
                    CaseStatus = c.Status
                })
            .Join(
                context.Invoices.AsNoTracking(),
                x => x.InvoiceId,
                i => i.Id,
                (x, i) => new
                {
                    x.Id,
                    x.ReceivableCaseId,
                    x.Reason,
                    x.Status,
                    x.DueDate,
                    x.CompletedAtUtc,
                    i.CustomerId,
                    i.InvoiceNumber,
                    i.OpenAmount,
                    i.Currency,
                    InvoiceStatus = i.Status,
                    x.CaseStatus
                    })
            .Join(
                context.Customers.AsNoTracking(),
                x => x.CustomerId,
                cu => cu.Id,
                (x, cu) => new
                {
                    x.Id,
                    x.ReceivableCaseId,
                    x.Reason,
                    x.Status,
                    x.DueDate,
                    x.CompletedAtUtc,
                    CustomerName = cu.Name,
                    x.InvoiceNumber,
                    x.OpenAmount,
                    x.Currency,
                    x.InvoiceStatus,
                    x.CaseStatus
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Money is rebuilt from the open amount's Amount and the invoice's separate Currency
        // column; this projection runs in memory after ToListAsync.
        return followUps
            .Select(r => new FollowUpWorkListRecord(
                r.Id,
                r.ReceivableCaseId,
                r.Reason,
                r.Status,
                r.DueDate,
                r.CompletedAtUtc,
                r.CustomerName,
                r.InvoiceNumber,
                new Money(r.OpenAmount.Amount, r.Currency),
                r.InvoiceStatus,
                r.CaseStatus))
            .ToList();
    }
}

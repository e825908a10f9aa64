/*
 * Provides a unit of work over one DbContext: every repository it exposes wraps that same context,
 * so their tracked changes are saved together. A caller may open an explicit write transaction
 * first. SaveChangesAsync then writes, commits and releases that transaction, so the next write
 * can begin a new one. SQLite constraint failures become a persistence conflict exception. The
 * unit of work owns its context and disposes it along with any transaction still open. The factory
 * creates a fresh context for each unit of work.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TorroLix.Application.Common.Persistence;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfUnitOfWork : IUnitOfWork, IAsyncDisposable
{
    /// <summary>
    /// SQLite's primary result code for a constraint violation, such as a unique or foreign key
    /// failure.
    /// </summary>
    private const int SqliteConstraintErrorCode = 19;

    private readonly TorroLixDbContext _context;
    private IDbContextTransaction? _transaction;

    public EfUnitOfWork(TorroLixDbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        _context = context;
        Customers = new EfCustomerRepository(context);
        Invoices = new EfInvoiceRepository(context);
        Receivables = new EfReceivableRepository(context);
        AuditLog = new EfAuditLog(context);
        ImportProfiles = new EfImportProfileRepository(context);
        ImportBatches = new EfImportBatchRepository(context);
        Communications = new EfCommunicationRepository(context);
        Drafts = new EfCommunicationDraftRepository(context);
        Mailbox = new EfMailboxRepository(context);
        AiConfiguration = new EfAiConfigurationRepository(context);
        AiAnalyses = new EfAiAnalysisRepository(context);
        AiReviewDecisions = new EfAiReviewDecisionRepository(context);
        EmailSignatures = new EfEmailSignatureRepository(context);
    }

    public TorroLix.Application.Customers.ICustomerRepository Customers { get; }

    public TorroLix.Application.Invoices.IInvoiceRepository Invoices { get; }

    public TorroLix.Application.Receivables.IReceivableRepository Receivables { get; }

    public TorroLix.Application.Audit.IAuditLog AuditLog { get; }

    public TorroLix.Application.Imports.IImportProfileRepository ImportProfiles { get; }

    public TorroLix.Application.Imports.IImportBatchRepository ImportBatches { get; }

    public TorroLix.Application.Communications.ICommunicationRepository Communications { get; }

    public TorroLix.Application.Communications.ICommunicationDraftRepository Drafts { get; }

    public TorroLix.Application.Communications.IMailboxRepository Mailbox { get; }

    public TorroLix.Application.Ai.IAiConfigurationRepository AiConfiguration { get; }

    public TorroLix.Application.Ai.IAiAnalysisRepository AiAnalyses { get; }

    public TorroLix.Application.Ai.IAiReviewDecisionRepository AiReviewDecisions { get; }

    public TorroLix.Application.Communications.IEmailSignatureRepository EmailSignatures { get; }

    public async Task BeginWriteTransactionAsync(CancellationToken cancellationToken)
    {
        // Only one transaction can be open at a time. Beginning a second before the first is
        // committed throws.
        if (_transaction is not null)
        {
            throw new InvalidOperationException("Es ist bereits eine Schreibtransaktion aktiv.");
        }

        _transaction = await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // With an open transaction, the commit runs only after the save succeeded. Without
            // one, the save stands alone.
            if (_transaction is not null)
            {
                await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                await _transaction.DisposeAsync().ConfigureAwait(false);
                _transaction = null;
            }
        }
        catch (DbUpdateException exception)
            when (exception.InnerException is SqliteException { SqliteErrorCode: SqliteConstraintErrorCode })
        {
            // Only constraint failures are converted, with the original kept as inner exception.
            // Other update errors propagate unchanged, and an open transaction stays open until
            // disposal.
            throw new PersistenceConflictException(
                "Die Änderung verletzt eine Integritätsregel (z. B. ein doppelter Datensatz) und wurde nicht gespeichert.",
                exception);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A transaction still open here was never committed, and disposing it discards its
        // changes.
        if (_transaction is not null)
        {
            await _transaction.DisposeAsync().ConfigureAwait(false);
            _transaction = null;
        }

        await _context.DisposeAsync().ConfigureAwait(false);
    }
}

internal sealed class EfUnitOfWorkFactory : IUnitOfWorkFactory
{
    private readonly IDbContextFactory<TorroLixDbContext> _contextFactory;

    public EfUnitOfWorkFactory(IDbContextFactory<TorroLixDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    public IUnitOfWork Create()
    {
        // Each call gets its own context, which the new unit of work then owns and disposes.
        return new EfUnitOfWork(_contextFactory.CreateDbContext());
    }
}

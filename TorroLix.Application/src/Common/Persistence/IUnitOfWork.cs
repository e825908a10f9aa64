/*
 * Bundles thirteen repositories, from customers and invoices to mail and AI records, behind one
 * IAsyncDisposable object that also has a write-transaction call and a save call. Repository Add
 * methods are void and synchronous, so SaveChangesAsync is the only asynchronous write point this
 * contract exposes. Instances come from IUnitOfWorkFactory.Create, and whoever creates one is
 * responsible for disposing it, for example with await using.
 */
using TorroLix.Application.Ai;
using TorroLix.Application.Audit;
using TorroLix.Application.Communications;
using TorroLix.Application.Customers;
using TorroLix.Application.Imports;
using TorroLix.Application.Invoices;
using TorroLix.Application.Receivables;

namespace TorroLix.Application.Common.Persistence;

public interface IUnitOfWork : IAsyncDisposable
{
    ICustomerRepository Customers { get; }

    IInvoiceRepository Invoices { get; }

    IReceivableRepository Receivables { get; }

    IAuditLog AuditLog { get; }

    IImportProfileRepository ImportProfiles { get; }

    IImportBatchRepository ImportBatches { get; }

    ICommunicationRepository Communications { get; }

    ICommunicationDraftRepository Drafts { get; }

    IMailboxRepository Mailbox { get; }

    IAiConfigurationRepository AiConfiguration { get; }

    IAiAnalysisRepository AiAnalyses { get; }

    IAiReviewDecisionRepository AiReviewDecisions { get; }

    IEmailSignatureRepository EmailSignatures { get; }

    Task BeginWriteTransactionAsync(CancellationToken cancellationToken);

    Task SaveChangesAsync(CancellationToken cancellationToken);
}

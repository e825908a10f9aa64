/*
 * Entity Framework context, used with SQLite by the unit of work and the design-time factory. It
 * exposes one internal set per stored type and takes its mappings from the entity configuration
 * classes in this assembly. It then applies type-wide conversions: every DateTimeOffset property
 * goes through UtcDateTimeOffsetConverter, and every CurrencyCode property is stored through
 * CurrencyCodeConverter with a maximum length of three. A separate design-time factory builds a
 * context for tooling without the application's settings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using TorroLix.Domain.Companies;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Ai;
using TorroLix.Infrastructure.Persistence.Converters;

namespace TorroLix.Infrastructure.Persistence;

public sealed class TorroLixDbContext : DbContext
{
    public TorroLixDbContext(DbContextOptions<TorroLixDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// The sets are internal and fetched through Set&lt;T&gt;(), so only this assembly queries them
    /// directly.
    /// </summary>
    internal DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();

    internal DbSet<Customer> Customers => Set<Customer>();

    internal DbSet<Invoice> Invoices => Set<Invoice>();

    internal DbSet<ReceivableCase> ReceivableCases => Set<ReceivableCase>();

    internal DbSet<FollowUp> FollowUps => Set<FollowUp>();

    internal DbSet<TorroLix.Domain.Communications.CommunicationMessage> CommunicationMessages => Set<TorroLix.Domain.Communications.CommunicationMessage>();

    internal DbSet<TorroLix.Domain.Communications.CommunicationDraft> CommunicationDrafts => Set<TorroLix.Domain.Communications.CommunicationDraft>();

    internal DbSet<TorroLix.Domain.Communications.MailboxConfiguration> MailboxConfigurations => Set<TorroLix.Domain.Communications.MailboxConfiguration>();

    internal DbSet<TorroLix.Domain.Communications.MailboxSyncState> MailboxSyncStates => Set<TorroLix.Domain.Communications.MailboxSyncState>();

    internal DbSet<TorroLix.Domain.Ai.AiAnalysis> AiAnalyses => Set<TorroLix.Domain.Ai.AiAnalysis>();

    internal DbSet<TorroLix.Domain.Ai.AiConfiguration> AiConfigurations => Set<TorroLix.Domain.Ai.AiConfiguration>();

    internal DbSet<TorroLix.Domain.Ai.AiReviewDecision> AiReviewDecisions => Set<TorroLix.Domain.Ai.AiReviewDecision>();

    internal DbSet<TorroLix.Domain.Communications.EmailSignature> EmailSignatures => Set<TorroLix.Domain.Communications.EmailSignature>();

    internal DbSet<ImportProfile> ImportProfiles => Set<ImportProfile>();

    internal DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();

    internal DbSet<TorroLix.Domain.Audit.AuditEntry> AuditEntries => Set<TorroLix.Domain.Audit.AuditEntry>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);
        // Picks up every entity type configuration in this assembly, so a new mapping takes effect
        // without being registered here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TorroLixDbContext).Assembly);

        // EF Core 3.1 has no ConfigureConventions hook; the conventions apply after the mappings.
        var conventions = new ModelConfigurationBuilder();
        ConfigureConventions(conventions);
        conventions.ApplyTo(modelBuilder);
    }

    private static void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        ArgumentNullException.ThrowIfNull(configurationBuilder);

        configurationBuilder.Properties<DateTimeOffset>()
            .HaveConversion<UtcDateTimeOffsetConverter>();

        // A maximum length of 3 matches three-letter ISO 4217 codes such as EUR.
        configurationBuilder.Properties<TorroLix.Domain.Common.CurrencyCode>()
            .HaveConversion<CurrencyCodeConverter>()
            .HaveMaxLength(3);
    }
}

public sealed class TorroLixDesignTimeDbContextFactory : IDesignTimeDbContextFactory<TorroLixDbContext>
{
    public TorroLixDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<TorroLixDbContext>();
        // The in-memory data source opens a throwaway database, since design-time tools need the
        // provider and model rather than stored data.
        optionsBuilder.UseSqlite("Data Source=:memory:");

        return new TorroLixDbContext(optionsBuilder.Options);
    }
}

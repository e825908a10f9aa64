using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Communications;
using TorroLix.Application.Email;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;
using TorroLix.Application.Maintenance;
using TorroLix.Application.Receivables;
using TorroLix.Application.Security;
using TorroLix.Application.Startup;
using TorroLix.Domain.Receivables.Workflow;
using TorroLix.Infrastructure.Ai;
using TorroLix.Infrastructure.Common.Storage;
using TorroLix.Infrastructure.Common.Time;
using TorroLix.Infrastructure.Development;
using TorroLix.Infrastructure.Email;
using TorroLix.Infrastructure.Imports.Csv;
using TorroLix.Infrastructure.Logging;
using TorroLix.Infrastructure.Persistence;
using TorroLix.Infrastructure.Security;

namespace TorroLix.Infrastructure;

/// <summary>
/// Der Objektgraph des Programms ohne die Oberfläche: Speicherorte, Uhr, Protokoll, Datenbank,
/// Repositories und Abfragen, E-Mail, AI-Anbieter und die Anwendungsdienste.
/// </summary>
public static class TorroLixServices
{
    /// <summary>Umgebungsvariable mit der Basisadresse des OpenAI-Dienstes (Vorgabe: der echte Dienst).</summary>
    public const string OpenAiBaseAddressVariable = "TORROLIX_OPENAI_BASE_URL";

    /// <summary>Umgebungsvariable mit der Basisadresse des Anthropic-Dienstes (Vorgabe: der echte Dienst).</summary>
    public const string AnthropicBaseAddressVariable = "TORROLIX_ANTHROPIC_BASE_URL";

    /// <param name="developmentData">Ob der Start eine leere Datenbank mit fiktiven Demodaten füllt.</param>
    public static IServiceCollection AddTorroLix(this IServiceCollection services, ApplicationDataLocations locations, bool developmentData)
    {
        ArgumentNullException.ThrowIfNull(locations);

        services.AddSingleton(locations);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton(WorkflowSettings.Default);
        services.AddLogging(logging => logging.AddProvider(new FileLoggerProvider(locations)));

        services.AddSingleton<IDbContextFactory<TorroLixDbContext>>(provider => new DbContextFactory<TorroLixDbContext>(() =>
        {
            var options = new DbContextOptionsBuilder<TorroLixDbContext>();
            SqliteDatabaseOptions.Configure(options, locations, provider.GetRequiredService<IClock>());
            return new TorroLixDbContext(options.Options);
        }));
        services.AddSingleton<IUnitOfWorkFactory, EfUnitOfWorkFactory>();
        services.AddSingleton<IReceivableQueries, EfReceivableQueries>();
        services.AddSingleton<IFollowUpQueries, EfFollowUpQueries>();
        services.AddSingleton<ICommunicationQueries, EfCommunicationQueries>();
        services.AddSingleton<IDatabaseInitializer, SqliteDatabaseInitializer>();
        services.AddSingleton<IDatabaseMaintenance, SqliteDatabaseMaintenance>();
        if (developmentData)
            services.AddSingleton<IDevelopmentDataSeeder, DevelopmentDataSeeder>();

        services.AddSingleton<IDataProtectionService, ProtectedDataService>();
        services.AddSingleton<ISecretStore, FileSecretStore>();
        services.AddSingleton<ILogSummaryReader, LogSummaryReader>();
        services.AddSingleton<IEmailService, ImapSmtpEmailService>();
        services.AddSingleton<ICsvReceivablesSourceFactory, CsvReceivablesSourceFactory>();
        services.AddSingleton<ICsvFileInspector, CsvFileInspector>();

        services.AddHttpClient(OpenAiProvider.HttpClientName, client =>
            client.BaseAddress = BaseAddress(OpenAiBaseAddressVariable, OpenAiProvider.BaseAddress));
        services.AddSingleton<AiHttpTransport>();
        services.AddHttpClient(AnthropicProvider.HttpClientName, client =>
            client.BaseAddress = BaseAddress(AnthropicBaseAddressVariable, AnthropicProvider.BaseAddress));
        services.AddSingleton<IAiProvider, OpenAiProvider>();
        services.AddSingleton<IAiProvider, AnthropicProvider>();
        services.AddSingleton<AiProviderResolver>();
        services.AddSingleton<AiRunGuard>();

        services.AddSingleton<ApplicationStartupService>();
        services.AddSingleton<DashboardService>();
        services.AddSingleton<ReceivableWorkQueueService>();
        services.AddSingleton<ReceivableCaseService>();
        services.AddSingleton<FollowUpWorkListService>();
        services.AddSingleton<OutboundMailService>();
        services.AddSingleton<CommunicationService>();
        services.AddSingleton<MailboxSyncService>();
        services.AddSingleton<MailboxSettingsService>();
        services.AddSingleton<EmailSignatureService>();
        services.AddSingleton<ImportProfileService>();
        services.AddSingleton<ReceivablesImportService>();
        services.AddSingleton<MaintenanceService>();
        services.AddSingleton<AiSettingsService>();
        services.AddSingleton<CommunicationClassificationService>();
        services.AddSingleton<AiReplyDraftService>();
        services.AddSingleton<AiReviewService>();
        return services;
    }

    private static Uri BaseAddress(string variable, Uri defaultAddress)
        => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } configured ? new Uri(configured) : defaultAddress;
}

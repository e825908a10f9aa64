using Microsoft.Extensions.DependencyInjection;
using TorroLix.Infrastructure;
using TorroLix.Infrastructure.Common.Storage;
using TorroLix.WinForms.Shell;
using TorroLix.WinForms.Views.Communications;
using TorroLix.WinForms.Views.Dashboard;
using TorroLix.WinForms.Views.FollowUps;
using TorroLix.WinForms.Views.Imports;
using TorroLix.WinForms.Views.Receivables;
using TorroLix.WinForms.Views.Settings;

namespace TorroLix.WinForms;

/// <summary>Startet das Programm; <c>--demo</c> füllt eine leere Datenbank mit fiktiven Demodaten.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        using var services = CreateServices(ApplicationDataLocations.ForCurrentUser(), args.Contains("--demo")).BuildServiceProvider();
        System.Windows.Forms.Application.Run(services.GetRequiredService<MainForm>());
    }

    /// <summary>Der ganze Objektgraph: die Dienste aus <see cref="TorroLixServices"/> und die Oberfläche.</summary>
    internal static IServiceCollection CreateServices(ApplicationDataLocations locations, bool developmentData)
        => new ServiceCollection()
            .AddTorroLix(locations, developmentData)
            .AddSingleton<MainForm>()
            .AddSingleton<DashboardView>()
            .AddSingleton<ReceivablesView>()
            .AddSingleton<CommunicationsView>()
            .AddSingleton<AiAnalysisPanel>()
            .AddSingleton<FollowUpsView>()
            .AddSingleton<ImportView>()
            .AddSingleton<SettingsView>()
            .AddSingleton<AiSettingsSection>()
            .AddSingleton<EmailSignatureSection>()
            .AddSingleton<DataSafetySection>();
}

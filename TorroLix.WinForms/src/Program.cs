using Microsoft.Extensions.DependencyInjection;
using TorroLix.Infrastructure;
using TorroLix.Infrastructure.Common.Storage;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Shell;
using TorroLix.WinForms.Views.Communications;
using TorroLix.WinForms.Views.Dashboard;
using TorroLix.WinForms.Views.FollowUps;
using TorroLix.WinForms.Views.Imports;
using TorroLix.WinForms.Views.Receivables;
using TorroLix.WinForms.Views.Settings;

namespace TorroLix.WinForms;

/// <summary>
/// Startet das Programm einmal je Datenordner; <c>--demo</c> füllt eine leere Datenbank mit fiktiven Demodaten.
/// </summary>
internal static class Program
{
    /// <summary>Die Sperre dieser Datei hält die laufende Instanz, solange sie läuft.</summary>
    internal const string InstanceLockFileName = "torrolix.instance.lock";

    [STAThread]
    private static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        var locations = ApplicationDataLocations.ForCurrentUser();
        using var instance = AcquireSingleInstance(locations);
        if (instance is null)
        {
            UserMessages.ShowInformation(null, "Der TorroLix Forderungsmanager läuft bereits. Bitte das geöffnete Programmfenster verwenden.");
            return;
        }

        using var services = CreateServices(locations, args.Contains("--demo")).BuildServiceProvider();
        System.Windows.Forms.Application.Run(services.GetRequiredService<MainForm>());
    }

    /// <summary>
    /// Sperrt die Instanzdatei im Datenordner; <c>null</c>, wenn eine andere Instanz sie hält. Eine Bereichssperre,
    /// weil Mono einen benannten Mutex und FileShare.None nur innerhalb eines Prozesses sieht.
    /// </summary>
    private static FileStream AcquireSingleInstance(ApplicationDataLocations locations)
    {
        Directory.CreateDirectory(locations.RootDirectory);
        var stream = new FileStream(Path.Combine(locations.RootDirectory, InstanceLockFileName),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            stream.Lock(0, 1);
            return stream;
        }
        catch (IOException)
        {
            stream.Dispose();
            return null;
        }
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

/*
 * Checks that the WinForms program's own registrations resolve the main window and that startup
 * initialization creates the database file and log output in a fresh data folder.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroLix.Application.Startup;
using TorroLix.Infrastructure.Common.Storage;
using TorroLix.WinForms;
using TorroLix.WinForms.Shell;

namespace TorroLix.Tests.WinForms;

public class StartTests
{
    [Fact]
    public async Task The_programs_object_graph_builds_the_main_window_and_prepares_a_new_database()
    {
        var root = Path.Combine(Path.GetTempPath(), "torrolix-start-" + Guid.NewGuid().ToString("N"));
        var locations = ApplicationDataLocations.FromLocalApplicationData(root);
        using var services = Program.CreateServices(locations, developmentData: false).BuildServiceProvider();

        // Resolving the window before initialization shows that building it needs no prepared
        // database.
        using var mainForm = services.GetRequiredService<MainForm>();
        await services.GetRequiredService<ApplicationStartupService>().InitializeAsync(CancellationToken.None);

        Assert.True(File.Exists(locations.DatabaseFilePath));
        // GetFiles throws if the logs folder was never created, which also fails the test.
        Assert.NotEmpty(Directory.GetFiles(locations.LogsDirectory));
    }
}

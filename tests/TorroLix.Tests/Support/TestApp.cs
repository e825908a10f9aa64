/*
 * Builds the program's service provider over a fresh temporary folder and runs startup
 * initialization before handing the instance out. Tests resolve services through Get, and Dispose
 * releases the provider and then removes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroLix.Application.Startup;
using TorroLix.Infrastructure;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Tests.Support;

/// <summary>The program's own object graph over a new temporary data folder, started like the program starts.</summary>
public sealed class TestApp : IDisposable
{
    private TestApp(string root, bool developmentData)
    {
        Root = root;
        Locations = ApplicationDataLocations.FromLocalApplicationData(root);
        Services = new ServiceCollection().AddTorroLix(Locations, developmentData).BuildServiceProvider();
    }

    public string Root { get; }

    public ApplicationDataLocations Locations { get; }

    public ServiceProvider Services { get; }

    public static async Task<TestApp> StartAsync(bool developmentData = false)
    {
        // The "N" format gives 32 hex digits without hyphens, so each instance gets its own
        // folder.
        var app = new TestApp(Path.Combine(Path.GetTempPath(), "torrolix-test-" + Guid.NewGuid().ToString("N")), developmentData);
        await app.Get<ApplicationStartupService>().InitializeAsync(CancellationToken.None);
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        // The provider is disposed first so services holding files in the folder release them
        // before the delete.
        Services.Dispose();
        try
        {
            // Only IOException is swallowed, which leaves the folder behind, while other failures
            // propagate.
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

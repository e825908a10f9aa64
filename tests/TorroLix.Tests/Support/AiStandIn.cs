/*
 * Used as the class fixture of AiJobsTests. It starts a Python script serving both AI providers on
 * a free local port, with Key as the only accepted key. It points both providers' base address
 * variables at that port, then waits until the port accepts connections. Dispose stops the
 * process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TorroLix.Infrastructure;

namespace TorroLix.Tests.Support;

/// <summary>Starts the AI stand-in (stubs/ai-standin) once for the test run and points both providers at it.</summary>
public sealed class AiStandIn : IDisposable
{
    public const string Key = "test-key-123";
    private readonly Process _process;

    public AiStandIn()
    {
        // Binding port 0 lets the system choose a free port. The listener is stopped at once so
        // the script can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries until a folder holds TorroLix.sln. Trimming the trailing
        // separator makes GetDirectoryName return the parent rather than the same folder.
        while (!File.Exists(Path.Combine(root, "TorroLix.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "ai-standin", "ai_standin.py")}\" --port {port} --key {Key}")
        {
            UseShellExecute = false
        })!;

        var address = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable(TorroLixServices.OpenAiBaseAddressVariable, address);
        Environment.SetEnvironmentVariable(TorroLixServices.AnthropicBaseAddressVariable, address);
        // Tries up to 50 times, 100 ms apart (about 5 seconds), and returns at the first accepted
        // connection. If none is accepted, the constructor still ends without an error.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Kill runs only while the process is still running. The Process object is disposed either
        // way.
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
    }
}

// Stub (platform compatibility): on .NET Core 3.0+ Stream implements IAsyncDisposable, so
// `await using var s = stream.ConfigureAwait(false)` compiles; on .NET Framework 4.8 it does not.
using System.Runtime.CompilerServices;

namespace TorroLix.Infrastructure;

internal static class StreamAsyncDisposableExtensions
{
    public static ConfiguredAsyncDisposable ConfigureAwait(this Stream stream, bool continueOnCapturedContext)
        => new StreamAsyncDisposable(stream).ConfigureAwait(continueOnCapturedContext);

    private sealed class StreamAsyncDisposable(Stream stream) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            stream.Dispose();
            return default;
        }
    }
}

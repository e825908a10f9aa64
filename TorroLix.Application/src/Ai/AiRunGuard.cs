using System.Collections.Concurrent;
using System.Threading;
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

// The in-process half of "eine Klassifikation nicht doppelt startbar".
//
// WHY: one classification and one draft "cannot be started twice". This class
// keeps a task for a message from running twice at the same time within this process.
public sealed class AiRunGuard
{
    /// <summary>
    /// Only the key set matters; the byte value is unused. State lives in this instance only, so it
    /// guards one process and not several.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid MessageId, AiTaskType TaskType), byte> _running = new();

    // Claims the slot when nothing of that kind runs for the message; null while another worker
    // already holds it — the caller then skips quietly instead of finalizing twice.
    public IDisposable? TryEnter(Guid messageId, AiTaskType taskType)
    {
        var key = (messageId, taskType);
        // TryAdd is atomic, so of two concurrent callers exactly one gets a lease.
        return _running.TryAdd(key, 0) ? new Lease(this, key) : null;
    }

    private sealed class Lease(AiRunGuard owner, (Guid MessageId, AiTaskType TaskType) key) : IDisposable
    {
        private int _disposed;

        // Interlocked so a double dispose can never free what another worker just claimed.
        public void Dispose()
        {
            // Without the once-only flag, a second dispose after another worker re-claimed the
            // same key would remove that worker's claim.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner._running.TryRemove(key, out _);
            }
        }
    }
}

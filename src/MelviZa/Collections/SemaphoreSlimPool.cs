using System.Collections.Concurrent;

namespace MelviZa.Collections;

/// <summary>
/// One SemaphoreSlim per key: WaitAsync(key) enters the key's semaphore and the returned handle
/// releases it when disposed.
/// </summary>
public class SemaphoreSlimPool
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> semaphores = new();

    public async Task<IDisposable> WaitAsync(string key, CancellationToken cancellationToken = default)
    {
        var semaphore = semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                semaphore.Release();
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoAny.Services;

/// <summary>
/// Lets at most a fixed number of reference images load at once during a workspace restore, and
/// records the highest number that were ever loading together.
/// </summary>
public sealed class RestoreConcurrencyLimiter : IDisposable
{
    private readonly SemaphoreSlim _gate;
    private int _active;
    private int _maxObserved;
    private int _disposed;

    public RestoreConcurrencyLimiter(int maxConcurrency)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConcurrency, 1);
        _gate = new SemaphoreSlim(maxConcurrency, maxConcurrency);
    }

    /// <summary>
    /// The peak number of holders seen at the same time since the limiter was created.
    /// </summary>
    public int MaxObserved => Volatile.Read(ref _maxObserved);

    /// <summary>
    /// Waits for a free slot. Disposing the returned handle gives the slot back.
    /// </summary>
    public async Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var active = Interlocked.Increment(ref _active);
        while (true)
        {
            var observed = Volatile.Read(ref _maxObserved);
            if (active <= observed ||
                Interlocked.CompareExchange(ref _maxObserved, active, observed) == observed)
            {
                break;
            }
        }

        return new Slot(this);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _gate.Dispose();
        }
    }

    private void Leave()
    {
        Interlocked.Decrement(ref _active);
        // A slot handed back after the limiter was disposed has no gate left to release.
        if (Volatile.Read(ref _disposed) == 0)
        {
            _gate.Release();
        }
    }

    private sealed class Slot : IDisposable
    {
        private RestoreConcurrencyLimiter? _owner;

        public Slot(RestoreConcurrencyLimiter owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Giving the slot back twice would let one more loader in than the limit allows.
            Interlocked.Exchange(ref _owner, null)?.Leave();
        }
    }
}

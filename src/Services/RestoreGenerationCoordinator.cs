using System;
using System.Threading;

namespace PhotoAny.Services;

/// <summary>
/// Tracks workspace restores so that only the newest one may apply its results. Beginning a
/// restore cancels the one before it. Safe to call from any thread.
/// </summary>
public sealed class RestoreGenerationCoordinator
{
    private readonly object _sync = new();
    private Run? _latest;

    public sealed class Run
    {
        private readonly CancellationTokenSource _cancellation;

        internal Run(string workspaceId, CancellationTokenSource cancellation)
        {
            WorkspaceId = workspaceId;
            _cancellation = cancellation;
            Token = cancellation.Token;
        }

        internal string WorkspaceId { get; }

        /// <summary>
        /// Cancelled when a newer restore begins, when the coordinator is cancelled, or when the
        /// caller's own token is.
        /// </summary>
        public CancellationToken Token { get; }

        internal void RequestCancel()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The run already completed and released its source, so there is nothing left to
                // cancel.
            }
        }

        internal void Release()
        {
            _cancellation.Dispose();
        }
    }

    public Run Begin(string workspaceId, CancellationToken cancellationToken)
    {
        Run? previous;
        Run run;
        lock (_sync)
        {
            previous = _latest;
            run = new Run(
                workspaceId ?? string.Empty,
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
            _latest = run;
        }

        // Cancelled outside the lock: cancellation callbacks may run continuations that call
        // back into the coordinator.
        previous?.RequestCancel();
        return run;
    }

    /// <summary>
    /// True while the run is the newest one begun and was begun for the given workspace. A run
    /// that was cancelled without a newer one starting stays current, so it may still clean up
    /// its own windows.
    /// </summary>
    public bool IsCurrent(Run run, string currentWorkspaceId)
    {
        lock (_sync)
        {
            return ReferenceEquals(_latest, run) &&
                   string.Equals(run.WorkspaceId, currentWorkspaceId, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Complete(Run run)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_latest, run))
            {
                _latest = null;
            }
        }

        run.Release();
    }

    public void Cancel()
    {
        Run? latest;
        lock (_sync)
        {
            latest = _latest;
        }

        latest?.RequestCancel();
    }
}

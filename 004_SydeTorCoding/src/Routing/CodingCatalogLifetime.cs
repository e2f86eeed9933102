namespace SydeTor.Coding.Routing;

/// <summary>
/// The open span of a host's lane and model catalog: work enters it while the host runs, and
/// shutdown stops new work, cancels what is in flight and waits until all of it has left.
/// </summary>
public sealed class CodingCatalogLifetime
{
    private readonly CancellationTokenSource _stopping = new();
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Lock _gate = new();
    private int _active;
    private bool _stopped;

    /// <summary>
    /// Enters the lifetime for one piece of work. The lease's token ends with <paramref name="ct"/>
    /// or at shutdown; disposing the lease leaves. Throws once shutdown has begun.
    /// </summary>
    public Lease Enter(CancellationToken ct = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stopped, this);
            _active++;
        }
        return new Lease(this, CancellationTokenSource.CreateLinkedTokenSource(ct, _stopping.Token));
    }

    /// <summary>Stops new work, cancels work in flight and waits until every lease has left.</summary>
    public Task StopAndDrainAsync()
    {
        lock (_gate)
        {
            if (!_stopped)
            {
                _stopped = true;
                if (_active == 0) _drained.TrySetResult();
            }
        }
        _stopping.Cancel();
        return _drained.Task;
    }

    private void Leave()
    {
        lock (_gate)
        {
            if (--_active == 0 && _stopped) _drained.TrySetResult();
        }
    }

    /// <summary>One piece of work inside the lifetime.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly CodingCatalogLifetime _owner;
        private readonly CancellationTokenSource _token;
        private int _disposed;

        internal Lease(CodingCatalogLifetime owner, CancellationTokenSource token)
        {
            _owner = owner;
            _token = token;
        }

        /// <summary>Ends with the caller's token or at shutdown.</summary>
        public CancellationToken Token => _token.Token;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _token.Dispose();
            _owner.Leave();
        }
    }
}

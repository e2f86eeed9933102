namespace SydeTor.RemoteControl;

/// <summary>
/// Owns the app's native desktop reads: it hands out leases that run reads on the UI thread (through the
/// dispatcher, or on the caller's thread when there is none), each lease asking its refusal check before
/// every read. Disposing the owner ends every lease.
/// </summary>
public sealed class NativeDesktopReadOwner : IDisposable
{
    private readonly IDesktopUiDispatcher? _dispatcher;
    private volatile bool _disposed;

    internal NativeDesktopReadOwner(IDesktopUiDispatcher? dispatcher) => _dispatcher = dispatcher;

    /// <summary>A lease whose reads are refused whenever <paramref name="refusal"/> returns a reason.</summary>
    public IDesktopAutomation CreateLease(Func<string?> refusal) => new Lease(this, refusal);

    public void Dispose() => _disposed = true;

    private Task<T> RunOnUiAsync<T>(Func<T> read, CancellationToken ct)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess)
            return Task.FromResult(read());
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ct.Register(() => done.TrySetCanceled(ct));
        _dispatcher.Post(() =>
        {
            try { done.TrySetResult(read()); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { registration.Dispose(); }
        });
        return done.Task;
    }

    private sealed class Lease(NativeDesktopReadOwner owner, Func<string?> refusal) : IDesktopAutomation
    {
        private volatile bool _ended;

        public Task<T> ReadAsync<T>(Func<T> read, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (_ended || owner._disposed)
                throw new ObjectDisposedException(nameof(IDesktopAutomation), "This desktop lease has ended.");
            if (refusal() is { } reason)
                throw new InvalidOperationException(reason);
            return owner.RunOnUiAsync(read, ct);
        }

        public void Dispose() => _ended = true;
    }
}

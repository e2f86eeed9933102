namespace SydeTor.Coding;

/// <summary>
/// The right to run and save one task, held through a lease (the task's owner lock file). Each owner has its
/// own <see cref="Generation"/>. Writes are opened with <see cref="BeginWrite"/>; disposing the owner refuses new
/// writes and gives the lease back once the writes already open have closed.
/// </summary>
public sealed class CodingTaskOwner : IDisposable
{
    private readonly object _gate = new();
    private readonly IDisposable _lease;
    private int _writes;
    private bool _disposed;
    private bool _released;

    public CodingTaskOwner(string taskId, IDisposable lease)
    {
        TaskId = taskId;
        _lease = lease;
    }

    /// <summary>The task this owner holds.</summary>
    public string TaskId { get; }

    /// <summary>Tells this owner apart from every earlier or later owner of the same task.</summary>
    public Guid Generation { get; } = Guid.NewGuid();

    /// <summary>Opens a write under this owner; the lease stays held until the write is disposed.</summary>
    /// <exception cref="ObjectDisposedException">The owner was already disposed.</exception>
    public IDisposable BeginWrite()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _writes++;
        }

        return new Write(this);
    }

    /// <summary>Refuses new writes and releases the lease once no write is open.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }

        ReleaseWhenIdle();
    }

    private void EndWrite()
    {
        lock (_gate) _writes--;
        ReleaseWhenIdle();
    }

    private void ReleaseWhenIdle()
    {
        lock (_gate)
        {
            if (!_disposed || _writes > 0 || _released) return;
            _released = true;
        }

        _lease.Dispose();
    }

    private sealed class Write(CodingTaskOwner owner) : IDisposable
    {
        private CodingTaskOwner? _owner = owner;

        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndWrite();
    }
}

namespace SydeTor.Coding;

/// <summary>
/// Counts the runtime work in flight (turns, agent runs, scheduled runs) and lets a settings change or a
/// checkout change go through only while none runs. A change is taken at a <see cref="Revision"/>; it commits
/// only if no work entered since, and while committed no new work is admitted until the lease is disposed.
/// </summary>
public sealed class RuntimeWorkAdmission
{
    private readonly object _gate = new();
    private int _reservations;
    private long _revision;
    private ChangeLease? _change;
    private ChangeLease? _committed;
    private TaskCompletionSource _released = NewReleased();

    /// <summary>Raised after work enters or leaves, and after a committed change ends.</summary>
    public event Action? ActivityChanged;

    /// <summary>Bumped each time work is admitted, so a change taken earlier can tell work began since.</summary>
    public long Revision { get { lock (_gate) return _revision; } }

    /// <summary>Whether any admitted work still holds its reservation.</summary>
    public bool HasReservations { get { lock (_gate) return _reservations > 0; } }

    /// <summary>Raises <see cref="ActivityChanged"/> for work that became busy or idle without entering or leaving here.</summary>
    public void NotifyActivity() => ActivityChanged?.Invoke();

    /// <summary>Admits work now, or returns null while a committed change holds the runtime.</summary>
    public IDisposable? TryEnter()
    {
        lock (_gate)
        {
            if (_committed is not null) return null;
            return AdmitUnderGate();
        }
    }

    /// <summary>Admits work, waiting while a committed change holds the runtime.</summary>
    public async Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        while (true)
        {
            Task released;
            lock (_gate)
            {
                if (_committed is null) return AdmitUnderGate();
                released = _released.Task;
            }

            await released.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Begins a change at <paramref name="revision"/>: null when work is running, another change is open, or
    /// work was admitted since that revision was read.
    /// </summary>
    public ChangeLease? TryBeginChange(long revision)
    {
        lock (_gate)
        {
            if (_change is not null || _reservations > 0 || revision != _revision) return null;
            return _change = new ChangeLease(this, revision);
        }
    }

    private IDisposable AdmitUnderGate()
    {
        _reservations++;
        _revision++;
        var reservation = new Reservation(this);
        Notify();
        return reservation;
    }

    private void Leave()
    {
        lock (_gate) _reservations--;
        Notify();
    }

    private bool Commit(ChangeLease lease)
    {
        lock (_gate)
        {
            if (_change != lease || _reservations > 0 || lease.Revision != _revision) return false;
            _committed = lease;
            return true;
        }
    }

    private bool IsCommitted(ChangeLease lease)
    {
        lock (_gate) return _committed == lease;
    }

    private void End(ChangeLease lease)
    {
        TaskCompletionSource? released = null;
        lock (_gate)
        {
            if (_change == lease) _change = null;
            if (_committed == lease)
            {
                _committed = null;
                released = _released;
                _released = NewReleased();
            }
        }

        if (released is null) return;
        released.TrySetResult();
        Notify();
    }

    private void Notify() => ActivityChanged?.Invoke();

    private static TaskCompletionSource NewReleased() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class Reservation(RuntimeWorkAdmission owner) : IDisposable
    {
        private RuntimeWorkAdmission? _owner = owner;

        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Leave();
    }

    /// <summary>A change begun at one revision; committing it holds new work off until it is disposed.</summary>
    public sealed class ChangeLease : IDisposable
    {
        private RuntimeWorkAdmission? _owner;

        internal ChangeLease(RuntimeWorkAdmission owner, long revision)
        {
            _owner = owner;
            Revision = revision;
        }

        /// <summary>The revision the change was begun at.</summary>
        public long Revision { get; }

        /// <summary>Commits the change when no work entered since it began; false otherwise or once disposed.</summary>
        public bool TryCommit() => _owner?.Commit(this) == true;

        /// <summary>Whether this lease is the committed change of <paramref name="admission"/>.</summary>
        public bool IsCommittedFor(RuntimeWorkAdmission admission) => _owner == admission && admission.IsCommitted(this);

        /// <summary>Ends the change and admits work again.</summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.End(this);
    }
}

using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Projects;

/// <summary>
/// Who may send input to one preview run. The agent holds control at first; every hand-over raises the epoch,
/// so work begun under an older epoch is refused. One lease (an observation, a batch of input or a check) runs
/// at a time; a hand-over asked for while one runs waits for it to end.
/// </summary>
public sealed class TaskPreviewInputOwnership(TaskPreviewRun run)
{
    private readonly object _lock = new();
    private TaskPreviewOwner _owner = TaskPreviewOwner.App;
    private long _epoch = 1;
    private Lease? _active;
    private ComputerObservation? _observation;
    private TaskPreviewActionReceipt? _receipt;
    private bool _closed;
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource? _drained;

    /// <summary>The current owner, epoch and work state.</summary>
    public TaskPreviewControlState State
    {
        get { lock (_lock) return Snapshot(); }
    }

    private TaskPreviewControlState Snapshot() => new(run, _epoch, _owner, _active is not null, _owner switch
    {
        TaskPreviewOwner.Human => "You control the preview.",
        TaskPreviewOwner.PendingHuman => "Waiting for agent input to finish.",
        TaskPreviewOwner.PendingApp => "Returning control to the agent.",
        _ => _receipt is { Succeeded: false } last
            ? "The agent controls the preview. Its last input did not complete: " + (last.Error ?? "no reason given.")
            : "The agent controls the preview.",
    });

    /// <summary>
    /// Begins work as <paramref name="owner"/> under <paramref name="epoch"/>; with
    /// <paramref name="observationId"/>, only on the observation that owner last took.
    /// </summary>
    public Lease Begin(TaskPreviewOwner owner, long epoch, string? observationId = null)
    {
        lock (_lock)
        {
            if (_closed) throw new InvalidOperationException("This preview run is no longer active.");
            if (_owner != owner || _epoch != epoch) throw new InvalidOperationException("Preview control changed. Observe the preview again.");
            if (_active is not null) throw new InvalidOperationException("Preview input is still running. Try again when it finishes.");
            if (observationId is not null && _observation?.ObservationId != observationId)
                throw new InvalidOperationException("Use the latest preview observation.");
            _active = new Lease(this, owner, epoch, observationId is null ? null : _observation);
            Signal();
            return _active;
        }
    }

    /// <summary>
    /// Hands control from <paramref name="from"/> to the other side once no lease runs; refused when
    /// <paramref name="from"/> and <paramref name="epoch"/> are not the current ones.
    /// </summary>
    public async Task TransferAsync(TaskPreviewOwner from, long epoch, CancellationToken ct)
    {
        var target = from == TaskPreviewOwner.App ? TaskPreviewOwner.Human : TaskPreviewOwner.App;
        lock (_lock)
        {
            if (_closed) throw new InvalidOperationException("This preview run is no longer active.");
            if (_owner != from || _epoch != epoch) throw new InvalidOperationException("Preview control changed. Refresh before using it.");
            if (_active is null) Settle(target);
            else
            {
                _owner = target == TaskPreviewOwner.Human ? TaskPreviewOwner.PendingHuman : TaskPreviewOwner.PendingApp;
                Signal();
            }
        }
        while (true)
        {
            Task changed;
            lock (_lock)
            {
                if (_owner == target) return;
                if (_closed) throw new InvalidOperationException("This preview run is no longer active.");
                changed = _changed.Task;
            }
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Waits until the agent holds control and returns its epoch; <paramref name="progress"/> hears each change meanwhile.</summary>
    public async Task<long> WaitForAgentAsync(CancellationToken ct, TaskPreviewWaitProgress? progress = null)
    {
        while (true)
        {
            Task changed;
            TaskPreviewControlState state;
            lock (_lock)
            {
                if (_closed) throw new InvalidOperationException("This preview run is no longer active.");
                if (_owner == TaskPreviewOwner.App) return _epoch;
                state = Snapshot();
                changed = _changed.Task;
            }
            progress?.Invoke(state);
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Refuses all further work; the task ends once the running lease has.</summary>
    public Task Close()
    {
        lock (_lock)
        {
            _closed = true;
            Signal();
            if (_active is null) return Task.CompletedTask;
            _drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _drained.Task;
        }
    }

    private void Settle(TaskPreviewOwner target)
    {
        _owner = target;
        _epoch++;
        _observation = null;
        _receipt = null;
        Signal();
    }

    private void Signal()
    {
        var changed = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    /// <summary>One piece of work under an owner and epoch.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly TaskPreviewInputOwnership _owner;
        private readonly TaskPreviewOwner _holder;
        private readonly long _epoch;
        private readonly ComputerObservation? _previous;

        internal Lease(TaskPreviewInputOwnership owner, TaskPreviewOwner holder, long epoch, ComputerObservation? previous)
            => (_owner, _holder, _epoch, _previous) = (owner, holder, epoch, previous);

        /// <summary>The observation this lease was begun on.</summary>
        public ComputerObservation Previous => _previous ?? throw new InvalidOperationException("Use the latest preview observation.");

        /// <summary>Throws when the run closed or control moved (or is moving) away from this lease's holder.</summary>
        public void Check()
        {
            lock (_owner._lock)
                if (_owner._closed || _owner._owner != _holder || _owner._epoch != _epoch)
                    throw new InvalidOperationException("Preview control changed. Observe the preview again.");
        }

        /// <summary>Records <paramref name="observation"/> as the one the holder's next input must name (null: none).</summary>
        public void Complete(ComputerObservation? observation, TaskPreviewActionReceipt? receipt = null)
        {
            lock (_owner._lock)
            {
                if (_owner._owner != _holder || _owner._epoch != _epoch) return;
                _owner._observation = observation;
                if (receipt is not null) _owner._receipt = receipt;
            }
        }

        /// <summary>Ends the lease and settles a hand-over that waited for it.</summary>
        public void Dispose()
        {
            lock (_owner._lock)
            {
                if (!ReferenceEquals(_owner._active, this)) return;
                _owner._active = null;
                if (_owner._owner is TaskPreviewOwner.PendingHuman) _owner.Settle(TaskPreviewOwner.Human);
                else if (_owner._owner is TaskPreviewOwner.PendingApp) _owner.Settle(TaskPreviewOwner.App);
                else _owner.Signal();
                if (_owner._closed) _owner._drained?.TrySetResult();
            }
        }
    }
}

namespace SydeTor.Coding;

/// <summary>
/// A runtime change (such as saved settings) that is requested at any time but applied only when the host is
/// idle: requests accumulate into one pending change, one attempt applies it at a time, and a request made
/// while an attempt runs stays pending for the next one. A failed attempt is retried only after the host's
/// activity changes.
/// </summary>
public sealed class DeferredRuntimeChange
{
    private readonly object _gate = new();
    private long _requested;
    private long _applied;
    private Attempt? _running;
    private bool _heldAfterFailure;

    /// <summary>One attempt to apply the change as it stood when the attempt began.</summary>
    internal sealed class Attempt
    {
        internal Attempt(long revision) => Revision = revision;

        internal long Revision { get; }
    }

    /// <summary>Whether a requested change has not been applied yet (also while an attempt applies it).</summary>
    public bool IsPending { get { lock (_gate) return _requested > _applied; } }

    /// <summary>Whether a change waits, whether an attempt is applying it now, and whether the last attempt failed.</summary>
    public ChangeStatus Status { get { lock (_gate) return new(_requested > _applied, _running is not null, _heldAfterFailure); } }

    /// <summary>
    /// Where the change stands: pending, applying, failed (held until the activity changes); transient while it
    /// waits or applies without having failed.
    /// </summary>
    public readonly record struct ChangeStatus(bool Pending, bool Applying, bool Failed)
    {
        public bool Transient => (Pending || Applying) && !Failed;
    }

    /// <summary>Asks for the change to be applied at the next idle moment.</summary>
    public void Request()
    {
        lock (_gate)
        {
            _requested++;
            _heldAfterFailure = false;
        }
    }

    /// <summary>Tells that the host's activity changed, so a change held after a failed attempt may be tried again.</summary>
    public void ActivityChanged()
    {
        lock (_gate) _heldAfterFailure = false;
    }

    /// <summary>
    /// Begins an attempt when a change is pending, none is running and no failed attempt holds it; null otherwise.
    /// </summary>
    public Reservation? TryBegin()
    {
        lock (_gate)
        {
            if (_requested <= _applied || _running is not null || _heldAfterFailure) return null;
            return new Reservation(this, _running = new Attempt(_requested));
        }
    }

    /// <summary>
    /// Ends <paramref name="attempt"/>: applied settles what it began with, failed holds the change until the
    /// activity changes. True when a newer request arrived meanwhile.
    /// </summary>
    internal bool Finish(Attempt attempt, bool applied, bool failed)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_running, attempt)) _running = null;
            if (applied) _applied = Math.Max(_applied, attempt.Revision);
            else if (failed) _heldAfterFailure = _requested == attempt.Revision;
            return _requested > attempt.Revision;
        }
    }
}

/// <summary>An attempt begun by <see cref="DeferredRuntimeChange.TryBegin"/>, ended once as applied or failed.</summary>
public sealed class Reservation
{
    private readonly DeferredRuntimeChange _owner;
    private readonly DeferredRuntimeChange.Attempt _attempt;
    private int _ended;

    internal Reservation(DeferredRuntimeChange owner, DeferredRuntimeChange.Attempt attempt) => (_owner, _attempt) = (owner, attempt);

    /// <summary>The outcome given when the attempt ended; null while it runs.</summary>
    public string? Outcome { get; private set; }

    /// <summary>The change is in effect.</summary>
    public void MarkApplied(string outcome) => End(outcome, applied: true);

    /// <summary>The change could not be applied; it stays pending until the activity changes.</summary>
    public void MarkFailed(string outcome) => End(outcome, applied: false);

    private void End(string outcome, bool applied)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        Outcome = outcome;
        _owner.Finish(_attempt, applied, failed: !applied);
    }
}

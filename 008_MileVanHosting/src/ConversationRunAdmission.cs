using SydeTor.Coding;

namespace MileVan.Hosting;

/// <summary>
/// Short handoff lock for conversation turns and foreground restart. It guards
/// the exact state transition ("can this executable restart now?"), while each
/// turn may stream or await user work without holding the lock.
/// <para>When given a <see cref="RuntimeWorkAdmission"/>, each turn also takes
/// a reservation there.</para></summary>
public sealed class ConversationRunAdmission
{
    private readonly RuntimeWorkAdmission? _work;
    private readonly object _gate = new(); private int _active; private long _generation; private bool _blocked;

    public ConversationRunAdmission(RuntimeWorkAdmission? work = null) => _work = work;
    public event Action? Available;

    public sealed class RestartAdmission : IDisposable
    {
        private Action? _release;
        public RestartAdmission(Action release) => _release = release;
        /// <summary>
        /// Disposing twice runs the release only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    public IDisposable? TryEnterTurn()
    {
        // The work reservation is taken before the gate. If that admission refuses, no turn
        // starts.
        IDisposable? reservation = _work?.TryEnter(); if (_work is not null && reservation is null) return null;
        lock (_gate)
        {
            // A blocked turn gives back its reservation at once, so nothing leaks.
            if (_blocked) { reservation?.Dispose(); return null; }
            _active++;
            // The count drops under the lock. The reservation is released outside it.
            return new Release(() => { lock (_gate) { _active--; } reservation?.Dispose(); });
        }
    }

    public RestartAdmission? TryQuiesce()
    {
        lock (_gate)
        {
            // Restart is granted only when no turn is running and no restart is pending.
            if (_active != 0 || _blocked) return null;
            long generation = ++_generation; _blocked = true;
            return new RestartAdmission(() =>
            {
                // Clears the block only if no later quiesce has taken a newer generation.
                lock (_gate) { if (_generation == generation) _blocked = false; }
                // Handlers run outside the lock. One throwing handler does not stop the rest.
                foreach (Delegate d in Available?.GetInvocationList() ?? []) { try { ((Action)d)(); } catch { } }
            });
        }
    }

    /// <summary>What the admission allows now: new runs are admitted unless a restart holds them back.</summary>
    public AdmissionPolicy Policy { get { lock (_gate) return new(!_blocked); } }

    /// <summary>A reading of the admission: whether a new run would be admitted.</summary>
    public readonly record struct AdmissionPolicy(bool AdmitsNewRuns);

    public static ConversationRunAdmission Shared { get; } = new();
}

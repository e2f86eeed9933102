using System.Collections.Concurrent;

namespace SydeTor.Coding.Goals;

/// <summary>Which goals this process is executing now, so maintenance leaves them alone.</summary>
public sealed class CodingGoalRuntimeState
{
    private readonly ConcurrentDictionary<Guid, int> _executing = new();

    /// <summary>Whether an attempt of <paramref name="goalId"/> is running in this process.</summary>
    public bool IsExecuting(Guid goalId) => _executing.TryGetValue(goalId, out var count) && count > 0;

    /// <summary>Marks an attempt of <paramref name="goalId"/> as running until the returned scope is disposed.</summary>
    public IDisposable Enter(Guid goalId)
    {
        _executing.AddOrUpdate(goalId, 1, (_, count) => count + 1);
        return new Scope(this, goalId);
    }

    private void Leave(Guid goalId)
    {
        if (_executing.AddOrUpdate(goalId, 0, (_, count) => count - 1) <= 0) _executing.TryRemove(new KeyValuePair<Guid, int>(goalId, 0));
    }

    private sealed class Scope(CodingGoalRuntimeState state, Guid goalId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) state.Leave(goalId);
        }
    }
}

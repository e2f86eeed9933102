/*
 * Serializes this process's use of the local runtime. EnterAsync queues a request under one lock,
 * Advance hands the single running slot to the oldest discovery request or else the oldest other,
 * and disposing the returned Slot frees that slot and advances the queue. Cancelling while still
 * queued removes the entry; cancelling just after the grant frees the slot.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>This process's turns on the local runtime: one request runs; the others wait in order, discovery first.</summary>
public sealed class LocalLlmRuntimeManager : ILocalLlmRuntimeManager
{
    private readonly object _gate = new();
    private readonly List<(LocalLlmRuntimeQueueItem Item, TaskCompletionSource Turn)> _queue = [];
    private LocalLlmRuntimeQueueItem? _running;

    /// <inheritdoc />
    public async Task<IDisposable> EnterAsync(LocalLlmRuntimeQueueItem request, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // RunContinuationsAsynchronously stops the granted waiter's continuation from running
        // inline inside Advance while the lock is held.
        var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = request with { QueuedUtc = now, PhaseStartedUtc = now, Phase = LocalLlmRuntimeQueuePhase.WaitingInProcess };
        lock (_gate)
        {
            _queue.Add((item, turn));
            Advance();
        }

        try
        {
            await turn.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // RemoveAll finds nothing only when Advance already took the item, meaning the
                // turn was granted as the wait was cancelled; the slot is then freed so the queue
                // keeps moving.
                if (_queue.RemoveAll(q => q.Item.Id == item.Id) == 0 && _running?.Id == item.Id)
                {
                    _running = null;
                    Advance();
                }
            }
            throw;
        }

        return new Slot(this, item.Id);
    }

    /// <inheritdoc />
    public Task<LocalLlmRuntimeQueueSnapshot> GetQueueSnapshotAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            IEnumerable<LocalLlmRuntimeQueueItem> items = _queue.Select(q => q.Item);
            if (_running is not null) items = items.Prepend(_running);
            return Task.FromResult(new LocalLlmRuntimeQueueSnapshot([.. items], isPartial: false));
        }
    }

    /// <summary>Hands the runtime to the next waiter when it is free; callers hold the lock.</summary>
    private void Advance()
    {
        if (_running is not null || _queue.Count == 0) return;
        // Discovery items sort ahead of all others, and ties go to the earliest QueuedUtc, so each
        // class is first come, first served.
        var next = _queue.OrderBy(q => q.Item.SchedulingClass == LocalLlmSchedulingClass.Discovery ? 0 : 1)
            .ThenBy(q => q.Item.QueuedUtc).First();
        _queue.Remove(next);
        _running = next.Item with { Phase = LocalLlmRuntimeQueuePhase.Running, PhaseStartedUtc = DateTimeOffset.UtcNow };
        next.Turn.TrySetResult();
    }

    private void Release(string id)
    {
        lock (_gate)
        {
            if (_running?.Id != id) return;
            _running = null;
            Advance();
        }
    }

    private sealed class Slot(LocalLlmRuntimeManager owner, string id) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked.Exchange turns a second Dispose into a no-op, and Release ignores an id
            // that is no longer running.
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release(id);
        }
    }
}

namespace SydeTor.Knowledge;

/// <summary>
/// Coalesces identical in-flight refresh calls per key. Callers are reference-counted; when the
/// last caller for a key leaves, its entry is removed. Deliberately not an unbounded per-caller
/// cache.
/// </summary>
public sealed class EvidenceRefreshCoordinator<TKey, TResult>
{
    private readonly Dictionary<TKey, Entry> entries = new();
    private readonly object gate = new();

    /// <summary>
    /// Runs <paramref name="refresh"/> once for the first compatible caller on a key, and makes
    /// the rest await that same task. A caller whose awaited attempt requested a smaller breadth
    /// starts a new refresh afterwards. No spin-waiting; no second call races the same key.
    /// </summary>
    public async Task<TResult> RunAsync(
        TKey key, int breadth, Func<CancellationToken, Task<TResult>> refresh,
        CancellationToken ct = default)
    {
        Entry entry;
        lock (gate)
        {
            // Lookup and caller registration share one lock, so the entry cannot be removed in
            // between.
            if (!entries.TryGetValue(key, out entry!))
            {
                entries.Add(key, entry = new());
            }
            entry.Callers++;
        }
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Flight flight;
                bool start;
                lock (gate)
                {
                    // A running flight is joined whatever its breadth. A faulted one stays
                    // current, so waiters rethrow its error.
                    start = entry.Current is null
                        || entry.Current.Completion.Task.IsCanceled
                        // Canceled flights and successful ones of smaller breadth are replaced;
                        // a faulted flight is not retried.
                        || entry.Current.Completion.Task.IsCompletedSuccessfully
                        && entry.Current.Breadth < breadth;
                    if (start)
                    {
                        // Continuations run asynchronously so waiters do not resume inline inside
                        // TrySetResult.
                        entry.Current = new(breadth,
                            new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously));
                    }
                    flight = entry.Current!;
                }
                if (start)
                {
                    try
                    {
                        // The refresh runs outside the lock.
                        flight.Completion.TrySetResult(await refresh(ct).ConfigureAwait(false));
                    }
                    catch (OperationCanceledException operation)
                    {
                        // Recorded as canceled, so live waiters start a new flight rather than
                        // fail.
                        flight.Completion.TrySetCanceled(operation.CancellationToken);
                    }
                    catch (Exception error)
                    {
                        flight.Completion.TrySetException(error);
                    }
                    // The owner reads the task too, seeing the same outcome as its waiters.
                    return await flight.Completion.Task.ConfigureAwait(false);
                }
                try
                {
                    // WaitAsync ends only this caller's wait on its own cancellation; the shared
                    // work continues.
                    var result = await flight.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
                    if (flight.Breadth >= breadth)
                    {
                        return result;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The owner abandoned the shared work after this caller was admitted.
                    // This caller is still live, so compatible work must be restarted rather
                    // than inheriting an unrelated client's cancellation.
                }
            }
        }
        finally
        {
            lock (gate)
            {
                // The last caller out removes the entry, discarding any completed result for the
                // key.
                if (--entry.Callers == 0)
                {
                    entries.Remove(key);
                }
            }
        }
    }

    private sealed record Flight(
        int Breadth, TaskCompletionSource<TResult> Completion);

    private sealed class Entry
    {
        public int Callers;
        public Flight? Current;
    }
}

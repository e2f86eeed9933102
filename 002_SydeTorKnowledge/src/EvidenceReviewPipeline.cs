using System.Runtime.CompilerServices;

namespace SydeTor.Knowledge;

public static class EvidenceReviewPipeline
{
    /// <summary>
    /// Runs a semantic pass against one immutable substrate epoch. Structural facts derived during the pass invalidate both
    /// that pass and its conclusions; the pass is recomputed until the substrate is stable.
    /// </summary>
    public static async Task<TResult> RefreshUntilStableAsync<TState, TResult>(
        Func<CancellationToken, Task<TState>> readState, Func<CancellationToken, Task<TResult>> review,
        Action? onChanged = null, CancellationToken ct = default, Func<TResult, bool>? requiresRefresh = null)
    {
        ArgumentNullException.ThrowIfNull(readState); ArgumentNullException.ThrowIfNull(review);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // State is read on both sides of the review so that a change made during the review is
            // caught. TState needs value equality; otherwise two reads compare equal only when
            // they return the same instance.
            var before = await readState(ct);
            var result = await review(ct);
            var after = await readState(ct);
            ct.ThrowIfCancellationRequested();
            // A null requiresRefresh gives null, which is not true, so stability alone decides. No
            // attempt limit exists: only a stable state or cancellation ends the loop.
            if (EqualityComparer<TState>.Default.Equals(before, after) && requiresRefresh?.Invoke(result) != true) return result;
            onChanged?.Invoke();
        }
    }

    /// <summary>
    /// Waits for generation capacity without accounting idle queueing as source work. Only faults explicitly identified as
    /// capacity deferrals are retried; every start and every success remains a genuine service attempt.
    /// </summary>
    public static async Task<T> AwaitCapacityAsync<T>(
        Func<Task<T>> operation, Func<Exception, bool> deferred, Action<Exception>? onDeferred = null,
        TimeSpan? retryDelay = null, CancellationToken ct = default)
    {
        var delay = retryDelay ?? TimeSpan.FromSeconds(1); if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retryDelay));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return await operation(); }
            catch (Exception ex) when (deferred(ex)) { ct.ThrowIfCancellationRequested(); onDeferred?.Invoke(ex); await Task.Delay(delay, ct); }
        }
    }

    /// <summary>Lazily completes each request batch without materialising an unbounded source.</summary>
    public static Task RunAsync<T>(IAsyncEnumerable<T> source, Func<T, int> weight, int requestCapacity, int concurrency,
        Func<IReadOnlyList<T>, CancellationToken, Task> review, CancellationToken ct = default)
    {
        if (requestCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(requestCapacity));
        if (concurrency <= 0) throw new ArgumentOutOfRangeException(nameof(concurrency));
        return Parallel.ForEachAsync(Batches(source, weight, requestCapacity, ct),
            new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = ct },
            async (batch, token) => await review(batch, token));
    }

    private static async IAsyncEnumerable<IReadOnlyList<T>> Batches<T>(IAsyncEnumerable<T> source,
        Func<T, int> weight, int capacity, [EnumeratorCancellation] CancellationToken ct)
    {
        var batch = new List<T>(); long used = 0;
        await foreach (var item in source.WithCancellation(ct))
        {
            // Zero or negative weights count as 1, so every item still uses capacity.
            var cost = Math.Max(1, weight(item));
            // An item heavier than capacity goes alone into its own batch: with capacity 10,
            // weights 4, 4, 5 give [4, 4] and [5]. The batch is copied because the list is cleared
            // and reused while consumers may still hold it.
            if (batch.Count > 0 && used + cost > capacity) { yield return batch.ToArray(); batch.Clear(); used = 0; }
            batch.Add(item); used += cost;
        }
        if (batch.Count > 0) yield return batch.ToArray();
    }
}

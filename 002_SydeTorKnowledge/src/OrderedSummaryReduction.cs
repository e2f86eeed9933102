/*
 * Folds a non-empty list of summaries into one by combining neighbours pairwise, level by level,
 * and returns early on any failure value. Each combine call is awaited before the next pair
 * starts, so the pairing depends only on position.
 */
namespace SydeTor.Knowledge;

/// <summary>
/// Reduces an ordered collection without ever letting parallelism change the grouping:
/// adjacency is fixed before concurrency and survivors retain their original order.
/// </summary>
public static class OrderedSummaryReduction
{
    public static async Task<T> ReduceAsync<T>(
        IReadOnlyList<T> summaries,
        Func<T, T, CancellationToken, Task<T>> combine,
        Func<T, bool> isFailure,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(summaries);
        ArgumentNullException.ThrowIfNull(combine);
        ArgumentNullException.ThrowIfNull(isFailure);
        if (summaries.Count == 0)
            throw new ArgumentException("At least one summary is required.", nameof(summaries));

        cancellationToken.ThrowIfCancellationRequested();
        // Copying to an array fixes the input, so later changes to the caller's list cannot alter
        // the pairing.
        IReadOnlyList<T> current = summaries.ToArray();
        // The first failing input in order is returned unchanged, before any combine call.
        foreach (var summary in current)
            if (isFailure(summary))
                return summary;

        // Five items a to e reduce as [ab, cd, e], then [abcd, e], then [abcde]; an odd last item
        // is carried up unchanged.
        while (current.Count > 1)
        {
            var next = new List<T>();
            for (var index = 0; index < current.Count; index += 2)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (index + 1 == current.Count)
                {
                    next.Add(current[index]);
                    continue;
                }

                var composed = await combine(current[index], current[index + 1], cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A failed combination stops the whole reduction and becomes the result.
                if (isFailure(composed))
                    return composed;
                next.Add(composed);
            }

            current = next;
        }

        return current[0];
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Knowledge;

/// <summary>
/// One entry per key. Scores are clamped to [0, 1]; a list the key is absent from contributes score
/// 0 and a null rank. Ranks are 1-based positions in the input lists.
/// </summary>
public sealed record FusedRetrievalCandidate<TItem>(
    TItem Item,
    double LexicalScore,
    double VectorScore,
    double FusedRelevance,
    double BlendedRelevance,
    int? LexicalRank,
    int? SemanticRank);

/// <summary>
/// Reciprocal rank fusion for lexical and semantic evidence.
/// </summary>
public static class ContextRetrievalFusion
{
    public const int DefaultReciprocalRankK = 60;

    public static IReadOnlyList<FusedRetrievalCandidate<TItem>> FuseLexicalAndSemantic<TItem, TKey>(
        IReadOnlyList<(TKey Key, TItem Item, double Score)> lexicalHits,
        IReadOnlyList<(TKey Key, TItem Item, double Score)> semanticHits,
        IEqualityComparer<TKey>? comparer = null,
        int k = DefaultReciprocalRankK)
        where TKey : notnull
    {
        ArgumentNullException.ThrowIfNull(lexicalHits);
        ArgumentNullException.ThrowIfNull(semanticHits);
        // k must be at least 1, so every k + rank divisor is at least 2 and maxRrf stays positive.
        ArgumentOutOfRangeException.ThrowIfLessThan(k, 1);

        comparer ??= EqualityComparer<TKey>.Default;

        var state = new Dictionary<TKey,
            (TItem Item, double LexScore, double VecScore, int? LexRank, int? SemRank)>(comparer);

        for (var i = 0; i < lexicalHits.Count; i++)
        {
            var (key, item, score) = lexicalHits[i];
            // With duplicate keys, the first (best-ranked) occurrence wins, but later duplicates
            // still use up rank positions.
            if (!state.ContainsKey(key))
            {
                state[key] = (item, Math.Clamp(score, 0, 1), 0, i + 1, null);
            }
        }

        for (var i = 0; i < semanticHits.Count; i++)
        {
            var (key, item, raw) = semanticHits[i];
            var score = Math.Clamp(raw, 0, 1);
            if (state.TryGetValue(key, out var existing))
            {
                // A repeated semantic key keeps its first rank. The lexical Item is kept when the
                // key is in both lists.
                if (existing.SemRank == null)
                {
                    state[key] = (existing.Item, existing.LexScore, score, existing.LexRank, i + 1);
                }
            }
            else
            {
                state[key] = (item, 0, score, null, i + 1);
            }
        }

        // This is the best possible RRF: rank 1 in both lists. With k = 60 it is 2/61 ≈ 0.0328, so
        // that case normalizes to 1.0 and rank 1 in one list alone gives 0.5.
        var maxRrf = 2.0 / (k + 1);
        var fused = state
            .Select(kv =>
            {
                var (item, lexScore, vecScore, lexRank, semRank) = kv.Value;
                var rrf = (lexRank.HasValue ? 1.0 / (k + lexRank.Value) : 0.0) +
                          (semRank.HasValue ? 1.0 / (k + semRank.Value) : 0.0);
                // With k = 60, lexical rank 1 and semantic rank 3 give 1/61 + 1/63 ≈ 0.0323, which
                // divided by 0.0328 is ≈ 0.984.
                var fusedScore = Math.Clamp(rrf / maxRrf, 0, 1);
                var blended = BlendVectorAndFused(vecScore, fusedScore);
                return new FusedRetrievalCandidate<TItem>(
                    item,
                    lexScore,
                    vecScore,
                    fusedScore,
                    blended,
                    lexRank,
                    semRank);
            })
            .OrderByDescending(c => c.BlendedRelevance)
            .ThenByDescending(c => c.FusedRelevance)
            .ThenByDescending(c => c.VectorScore)
            .ThenByDescending(c => c.LexicalScore)
            .ThenBy(c => c.LexicalRank ?? int.MaxValue)
            .ThenBy(c => c.SemanticRank ?? int.MaxValue)
            .ToArray();

        return fused;
    }

    /// <summary>
    /// Keeps relevance grounded: fused RRF evidence may reorder, but should not erase raw semantic confidence.
    /// </summary>
    public static double BlendVectorAndFused(double vectorScore, double fusedScore)
    {
        var v = Math.Clamp(vectorScore, 0, 1);
        var f = Math.Clamp(fusedScore, 0, 1);
        // The result is never below the vector score and rises only when fused > vector, e.g. v =
        // 0.4, f = 0.9 gives 0.65. Lexical-only hits have v = 0, so they cap at 0.5.
        return Math.Clamp(Math.Max(v, 0.5 * v + 0.5 * f), 0, 1);
    }

    /// <summary>
    /// Round-robin admission: admits at most one hit per batch per pass so every batch
    /// contributes before any single batch's tail can fill the lane. Fallback batches are
    /// withheld from admission until <c>allowFallbackWhenPrimaryEmpty</c> is set and the primary
    /// batches are exhausted without any admission.
    /// </summary>
    /// <typeparam name="TQuery">Per-batch query surface (e.g. probe text + filter).</typeparam>
    /// <typeparam name="THit">Low-level retrieval hit before payload translation.</typeparam>
    /// <param name="batches">Primary batches first, fallback after; order fixes the round-robin sequence.</param>
    /// <param name="laneCap">Maximum admissions allowed by the caller before stopping.</param>
    /// <param name="allowFallbackWhenPrimaryEmpty">When false, fallback batches stay frozen forever. When true,
    /// fallback batches unfreeze only after the primary batches are exhausted without admitting anything.</param>
    /// <param name="tryAdmitAsync">Caller callback: (query, hit, isFallback, ct) → true if the hit was
    /// actually admitted. A false return advances that batch's cursor and
    /// tries the next hit within the same query.</param>
    /// <param name="shouldStop">Optional caller signal to exit early (e.g. external lane budget tripped).</param>
    /// <returns>Total number of admissions performed across all passes.</returns>
    public static async Task<int> AdmitRoundRobinAsync<TQuery, THit>(
        IReadOnlyList<RoundRobinQueryBatch<TQuery, THit>> batches,
        int laneCap,
        bool allowFallbackWhenPrimaryEmpty,
        Func<TQuery, THit, bool, CancellationToken, Task<bool>> tryAdmitAsync,
        Func<int, bool>? shouldStop = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(tryAdmitAsync);
        // The callback is never invoked here.
        if (batches.Count == 0 || laneCap <= 0)
            return 0;

        var admittedCount = 0;
        // Cursors persist across passes, so each hit is offered to tryAdmitAsync at most once.
        var cursors = new int[batches.Count];
        var primariesExhausted = false;
        var progressed = true;

        while (progressed)
        {
            ct.ThrowIfCancellationRequested();
            progressed = false;

            for (var bi = 0; bi < batches.Count; bi++)
            {
                var batch = batches[bi];
                if (batch.IsFallback && !primariesExhausted)
                    continue;

                var admittedThisRound = false;
                // Rejected hits are consumed too; a batch keeps trying until one admission or
                // until its hits run out.
                while (!admittedThisRound && cursors[bi] < batch.Hits.Count)
                {
                    ct.ThrowIfCancellationRequested();
                    var hit = batch.Hits[cursors[bi]++];
                    // This is set on any consumed hit, even a rejected one, so the outer loop ends
                    // only after a pass that consumes nothing.
                    progressed = true;

                    if (await tryAdmitAsync(batch.Query, hit, batch.IsFallback, ct))
                    {
                        admittedCount++;
                        admittedThisRound = true;
                        // The stop conditions are checked only after an admission, so the count
                        // never exceeds laneCap.
                        if ((shouldStop?.Invoke(admittedCount) ?? false) || admittedCount >= laneCap)
                            return admittedCount;
                    }
                }
            }

            // A pass consumed nothing while fallbacks were frozen, so every primary batch is
            // drained.
            if (!progressed && !primariesExhausted)
            {
                // Any primary admission, or the flag being false, means fallback batches are never
                // visited.
                if (admittedCount > 0 || !allowFallbackWhenPrimaryEmpty)
                    return admittedCount;
                primariesExhausted = true;
                // This forces one more pass where only fallback batches can yield hits, since
                // primary cursors are already at their ends.
                progressed = true;
            }
        }

        return admittedCount;
    }
}

/*
 * Pairs a query with its hits and a fallback flag.
 */
namespace SydeTor.Knowledge;

public sealed record RoundRobinQueryBatch<TQuery, THit>(
    TQuery Query,
    IReadOnlyList<THit> Hits,
    bool IsFallback = false);

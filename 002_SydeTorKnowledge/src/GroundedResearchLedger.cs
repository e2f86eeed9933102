/*
 * Records naming evidence issues with their search terms, and per-issue finding buckets.
 */
namespace SydeTor.Knowledge;

public sealed record EvidenceIssue(string Name, string[] Terms);

public sealed record EvidenceIssueBucket(
    string Name,
    IReadOnlyList<int> Findings,
    IReadOnlyDictionary<string, int> ReviewStances,
    int OriginalCount);

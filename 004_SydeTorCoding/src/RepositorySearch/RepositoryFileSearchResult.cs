namespace SydeTor.Coding.RepositorySearch;

/// <summary>How a file search query is matched against indexed paths.</summary>
public enum RepositoryFileMatch
{
    /// <summary>The query's characters appear in the path in order, not necessarily together.</summary>
    Fuzzy,

    /// <summary>The path contains the query as written (letter case aside).</summary>
    Exact,
}

/// <summary>How a search's index relates to the checkout as it is now.</summary>
public enum RepositoryIndexState
{
    /// <summary>The checkout has no saved index yet.</summary>
    NotIndexed,

    /// <summary>The index was built at the checkout's current branch and commit.</summary>
    Current,

    /// <summary>The checkout moved, or files changed, since the index was refreshed.</summary>
    Stale,
}

/// <summary>
/// One file search: the checkout searched, the index state and a note about it, when the index was refreshed
/// and how many files it holds, the matching files (checked on disk at <see cref="MatchesCheckedAt"/>), whether
/// more matched than are shown, and what the index left out.
/// </summary>
public sealed record RepositoryFileSearchResult(
    RepositoryIndexSource Source,
    RepositoryIndexState State,
    string? Message,
    DateTimeOffset? RefreshedAt,
    int IndexedCount,
    DateTimeOffset? MatchesCheckedAt,
    IReadOnlyList<RepositoryIndexedFile> Matches,
    bool MoreMatches,
    IReadOnlyList<RepositoryExclusionGroup> Exclusions);

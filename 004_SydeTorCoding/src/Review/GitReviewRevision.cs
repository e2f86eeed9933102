namespace SydeTor.Coding.Review;

/// <summary>The checkout a reviewed change was read from: its working folder and HEAD commit (null while unborn).</summary>
public sealed record GitReviewSource(string WorkingRoot, string? Commit)
{
    /// <summary>The checked-out branch's full ref (<c>refs/heads/...</c>); null on a detached HEAD.</summary>
    public string? Branch { get; init; }
}

/// <summary>
/// One revision of one changed path: the checkout, the path (and its name before a rename), the
/// index entry and the hash of the working file's bytes (null when absent). Equal revisions mean
/// the same content was reviewed.
/// </summary>
public sealed record GitReviewRevision(
    GitReviewSource Source,
    string Path,
    string? OriginalPath,
    string? IndexEntry,
    string? WorktreeHash);

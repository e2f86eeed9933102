namespace SydeTor.Coding.Review;

/// <summary>One changed file as read for review: the revision read, and its staged and unstaged diffs.</summary>
/// <param name="Revision">The revision both diffs were read from; a command must name it.</param>
/// <param name="Staged">What the index holds beyond HEAD.</param>
/// <param name="Unstaged">What the working tree holds beyond the index.</param>
/// <param name="Limitation">Why the file cannot be reviewed, when it cannot.</param>
public sealed record GitChangeReview(
    GitReviewRevision Revision,
    GitReviewDiff Staged,
    GitReviewDiff Unstaged,
    string? Limitation);

/// <summary>A reviewed action on a file or one of its hunks, against the revision it was shown for.</summary>
/// <param name="Revision">The revision the person saw.</param>
/// <param name="Side">The side acted on.</param>
/// <param name="Action">What to do.</param>
/// <param name="HunkId">The hunk to act on; the whole side when null.</param>
public sealed record GitReviewCommand(
    GitReviewRevision Revision,
    GitReviewSide Side,
    GitReviewAction Action,
    string? HunkId);

/// <summary>What applying a reviewed action did.</summary>
/// <param name="Message">A sentence for the person.</param>
public sealed record GitReviewOutcome(string Message);

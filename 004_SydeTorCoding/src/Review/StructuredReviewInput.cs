namespace SydeTor.Coding.Review;

/// <summary>
/// One side of one revision, ready for the reviewers: the revision and side it was read from, the
/// unified diff that is sent and its coverage (hunks and lines).
/// </summary>
public sealed record StructuredReviewInput(
    GitReviewRevision Revision,
    GitReviewSide Side,
    string Diff,
    int HunkCount,
    int LineCount);

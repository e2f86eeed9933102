namespace SydeTor.Coding.Review;

/// <summary>Whether the shown findings belong to the revision on screen.</summary>
public enum StructuredReviewFreshness
{
    /// <summary>A review is running, or the revision could not be verified.</summary>
    Building,
    Current,
    Stale,
}

/// <summary>
/// What a person sees of one path's saved review: the verified revision (null when it could not be
/// read), whether it was marked viewed, the versions a change must name, freshness and the latest run.
/// </summary>
public sealed record StructuredReviewView(
    GitReviewSide Side,
    GitReviewRevision? Revision,
    bool Viewed,
    long ViewedVersion,
    long RunVersion,
    StructuredReviewFreshness Freshness,
    StructuredReviewRun? LatestRun);

/// <summary>
/// The saved review state of one path and side. Each change stamps the version it was made at, so a
/// request made against an older version is refused instead of overwriting a newer one.
/// </summary>
/// <param name="ViewedVersion">Version of the last viewed mark.</param>
/// <param name="ViewedRevision">The revision marked viewed; null when none is.</param>
/// <param name="RunVersion">Version of the last review start or result.</param>
/// <param name="LatestRun">The last published review; null before the first.</param>
/// <param name="Running">Whether a review was started and has not published yet.</param>
public sealed record StructuredReviewState(
    long ViewedVersion,
    GitReviewRevision? ViewedRevision,
    long RunVersion,
    StructuredReviewRun? LatestRun,
    bool Running)
{
    /// <summary>Starts a review at <paramref name="next"/>; the caller must have seen <paramref name="expectedRunVersion"/>.</summary>
    public StructuredReviewState Begin(long expectedRunVersion, long next)
        => RunVersion != expectedRunVersion
            ? throw new InvalidOperationException("The saved review changed. Refresh Changes and try again.")
            : this with { RunVersion = next, Running = true };

    /// <summary>Publishes the result of the review started at <paramref name="runVersion"/>; a newer start wins.</summary>
    public StructuredReviewState Publish(long runVersion, long next, StructuredReviewRun result)
        => RunVersion != runVersion
            ? throw new InvalidOperationException("A newer review replaced this request.")
            : this with { RunVersion = next, LatestRun = result, Running = false };

    /// <summary>
    /// Marks <paramref name="revision"/> viewed at <paramref name="next"/>, or clears the mark when it is null; the
    /// caller must have seen <paramref name="expectedViewedVersion"/>.
    /// </summary>
    public StructuredReviewState MarkViewed(long expectedViewedVersion, long next, GitReviewRevision? revision)
        => ViewedVersion != expectedViewedVersion
            ? throw new InvalidOperationException("The saved review changed. Refresh Changes and try again.")
            : this with { ViewedVersion = next, ViewedRevision = revision };

    /// <summary>
    /// The view against <paramref name="current"/>. Only a <paramref name="verified"/> revision is shown; viewed
    /// holds while the marked revision is the current one and a finished run exists.
    /// </summary>
    public StructuredReviewView Observe(GitReviewRevision current, GitReviewSide side, bool verified)
        => new(
            side,
            verified ? current : null,
            verified && !Running && LatestRun is not null && ViewedRevision == current,
            ViewedVersion,
            RunVersion,
            Running || !verified ? StructuredReviewFreshness.Building
                : LatestRun?.Revision == current ? StructuredReviewFreshness.Current
                : StructuredReviewFreshness.Stale,
            LatestRun);
}

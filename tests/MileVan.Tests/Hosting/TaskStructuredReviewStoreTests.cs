/*
 * Checks the structured review record kept per file and side. Beginning a run and publishing its
 * result each advance the run version. The published run reads back as current for the same
 * revision, while a different worktree hash marks it stale. A begin that quotes an old version is
 * refused, and another path keeps its own count.
 */
using MileVan.Hosting;
using SydeTor.Coding.Review;

namespace MileVan.Tests.Hosting;

public sealed class TaskStructuredReviewStoreTests
{
    private static readonly WorkspaceSessionInfo Session = new("task-1", "Task", "/repo", DateTime.UtcNow, DateTime.UtcNow);
    private static readonly GitReviewRevision Revision = new(new("/repo", "abc"), "src/a.cs", null, "100644 blob", "hash-1");

    /// <summary>
    /// Each call builds a new store on the same profile folder, so every step reads what the
    /// previous one wrote.
    /// </summary>
    private static TaskStructuredReviewStore Store(TempProfile profile, string path = "src/a.cs")
        => new(profile.Paths, Session, "root", path, null, GitReviewSide.Unstaged);

    [Fact]
    public void A_review_is_begun_published_and_read_back_while_a_stale_start_is_refused()
    {
        using var profile = new TempProfile();
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        // Begin quotes the version it expects, 0 for a file never reviewed, and moves it to 1.
        var pending = Store(profile).Update((row, next) => row.Begin(0, next));
        var run = new StructuredReviewRun(Revision, GitReviewSide.Unstaged, 1, 4,
            [new(new("local", "ollama", "m"), "local", "m", StructuredReviewOutcome.NoRelevantFindings, [], null)]);
        Store(profile).Update((row, next) => row.Publish(pending.RunVersion, next, run));

        var view = Store(profile).Observe().Observe(Revision, GitReviewSide.Unstaged, true);
        var changed = Store(profile).Observe().Observe(Revision with { WorktreeHash = "hash-2" }, GitReviewSide.Unstaged, true);

        // Version 2 follows from one begin plus one publish, and LineCount 4 is the value given to
        // the run.
        Assert.Equal((StructuredReviewFreshness.Current, 2L, 4), (view.Freshness, view.RunVersion, view.LatestRun!.LineCount));
        Assert.Equal(StructuredReviewFreshness.Stale, changed.Freshness);
        // The pending version 1 is now behind version 2, so beginning from it fails.
        Assert.Throws<InvalidOperationException>(() => Store(profile).Update((row, next) => row.Begin(pending.RunVersion, next)));
        Assert.Equal(0L, Store(profile, "src/b.cs").Observe().RunVersion);
    }
}

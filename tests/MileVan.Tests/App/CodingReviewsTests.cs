/*
 * Opens two review threads on one file's old-to-new revision in an events.jsonl log under a fresh
 * temporary folder. It then replies to the first thread and resolves it. The reads after that
 * check capping, the summary, scoping by revision, and what cancelling the run does.
 */
using MileVan.App.Services;
using SydeTor.Chat.Components;

namespace MileVan.Tests.App;

public class CodingReviewsTests
{
    [Fact]
    public async Task Review_threads_are_read_back_for_the_file_revision_they_were_opened_on()
    {
        var log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "events.jsonl");
        var reviews = new CodingReviews();
        var file = new ChangedFile("src/a.cs", "M") { RepositoryRoot = "/repo", PreviousSha256 = "old", Sha256 = "new" };
        var run = new CodingReviewRun("run", "task", 1, null, "/repo", CodingReviewMode.Review, [file], ["lane / model"]);
        reviews.Begin(run, CancellationToken.None);
        await reviews.CreateThreadAsync(log, run, file, new ReviewThreadCreate(ReviewThreadSource.Human, "first"), default);
        await reviews.CreateThreadAsync(log, run, file, new ReviewThreadCreate(ReviewThreadSource.Human, "second"), default);
        // A generous cap of 200 reads both threads; the reply and the resolve below target the
        // first one in read order.
        var id = reviews.ReadCapped(log, "run", "/repo", "src/a.cs", "old", "new", 200).Record!.Threads[0].Id;
        await reviews.ReplyAsync(log, run, new ReviewThreadReply(id, ReviewThreadSource.Human, "done"), default);
        await reviews.ResolveThreadAsync(log, run, new ReviewThreadResolve(id, ReviewThreadSource.Human), default);

        // With a cap of 1, only one thread comes back and the read is marked Truncated; the kept
        // thread is the one holding the reply.
        var read = reviews.ReadCapped(log, "run", "/repo", "src/a.cs", "old", "new", 1);
        Assert.True(read.Truncated);
        Assert.Equal("done", Assert.Single(read.Record!.Threads).Replies.Single().Body);
        Assert.Equal(new ReviewThreadSummary(1, 1), ReviewThreadSummary.From(reviews.ReadCapped(log, "run", "/repo", "src/a.cs", "old", "new", 200).Record));
        // The file changed since: its threads belong to the revision that was reviewed.
        Assert.Empty(reviews.ReadCapped(log, "run", "/repo", "src/a.cs", "old", "newer", 200).Record!.Threads);

        // After Cancel, reads of the run report Cancelled, and a further reply throws
        // InvalidOperationException instead of being written.
        reviews.Cancel("run");
        Assert.True(reviews.ReadCapped(log, "run", "/repo", "src/a.cs", "old", "new", 200).Cancelled);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            reviews.ReplyAsync(log, run, new ReviewThreadReply(id, ReviewThreadSource.Human, "late"), default));
    }
}

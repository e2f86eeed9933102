/*
 * Runs the git change review service against a real repository created in a temp folder. A
 * committed file is edited in two places, its review is read, one hunk is staged by id, and the
 * rest of the unstaged change is then undone. A command that still carries the revision from
 * before staging is refused, because the index has moved. The service keeps its own data under
 * ".review" inside the repository root.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Review;

namespace MileVan.Tests.Coding;

public sealed class GitChangeReviewServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("change-review-").FullName;
    private readonly GitChangeReviewService _service;
    private readonly CodingWorkspace _workspace;

    public GitChangeReviewServiceTests()
    {
        _service = new GitChangeReviewService(Path.Combine(_root, ".review"));
        _workspace = new CodingWorkspace { RepositoryRoot = _root };
    }

    public void Dispose() => Directory.Delete(_root, true);

    private Task<string> Git(params string[] args) => AgentWorktrees.GitAsync(_root, CancellationToken.None, args);

    [Fact]
    public async Task A_reviewed_hunk_is_staged_alone_and_a_stale_command_is_refused()
    {
        await Git("init", "-q", "-b", "main");
        var lines = Enumerable.Range(1, 30).Select(i => $"line {i}").ToArray();
        File.WriteAllLines(Path.Combine(_root, "a.txt"), lines);
        await Git("add", "-A");
        // Identity is passed with -c, so the commit does not depend on any git configuration
        // outside the repository.
        await Git("-c", "user.name=T", "-c", "user.email=t@example.com", "commit", "-q", "-m", "base");
        lines[1] = "first change";
        lines[27] = "second change";
        File.WriteAllLines(Path.Combine(_root, "a.txt"), lines);

        // Before staging, the staged side is empty and the unstaged side has two hunks that can be
        // applied one at a time.
        var review = await _service.ReadAsync(_workspace, "a.txt", null, CancellationToken.None);
        Assert.Equal("refs/heads/main", review.Revision.Source.Branch);
        Assert.Empty(review.Staged.Text);
        Assert.Equal(2, review.Unstaged.Hunks.Count);
        Assert.True(review.Unstaged.CanApplyHunks);

        // Staging by the first hunk's id puts only "first change" in the index, as the cached diff
        // then shows.
        var outcome = await _service.ApplyAsync(_workspace,
            new GitReviewCommand(review.Revision, GitReviewSide.Unstaged, GitReviewAction.Stage, review.Unstaged.Hunks[0].Id),
            CancellationToken.None);
        Assert.Equal("Staged the hunk of a.txt.", outcome.Message);
        var staged = await Git("diff", "--cached");
        Assert.Contains("+first change", staged);
        Assert.DoesNotContain("second change", staged);

        // The index moved, so the first revision no longer describes the file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ApplyAsync(_workspace,
            new GitReviewCommand(review.Revision, GitReviewSide.Unstaged, GitReviewAction.Undo, null), CancellationToken.None));

        // Re-reading gives a revision that matches the new index. Undo on the unstaged side with
        // no hunk id discards the remaining unstaged edit, while the staged first change stays in
        // the working file.
        var current = await _service.ReadAsync(_workspace, "a.txt", null, CancellationToken.None);
        await _service.ApplyAsync(_workspace,
            new GitReviewCommand(current.Revision, GitReviewSide.Unstaged, GitReviewAction.Undo, null), CancellationToken.None);
        Assert.DoesNotContain("second change", File.ReadAllText(Path.Combine(_root, "a.txt")));
        Assert.Contains("first change", File.ReadAllText(Path.Combine(_root, "a.txt")));
    }
}

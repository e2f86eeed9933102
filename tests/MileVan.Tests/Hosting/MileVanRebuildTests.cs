/*
 * Checks the merge of a verified self-improvement fix. It builds a git repository on main and adds
 * a worktree on branch milevan/fix with one commit. That commit is recorded in a JSON backlog item
 * at stage ProposedForReview. When the merge is requested for this item, an untracked file in the
 * main checkout should postpone it and leave the stage unchanged. Once that file is gone, a plain
 * merge should bring fix.txt into the checkout, move the item to MergedPendingInstall, clear its
 * worktree path and delete the worktree.
 */
using MileVan.Hosting.Improvement;
using MileVan.Tests.Coding;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Tests.Hosting;

public sealed class MileVanRebuildTests
{
    [Fact]
    public async Task A_verified_fix_is_merged_from_its_branch_and_its_worktree_removed_but_an_automatic_install_waits_for_a_clean_checkout()
    {
        using var profile = new TempProfile();
        var repo = Path.Combine(profile.Paths.RootDirectory, "repo");
        Directory.CreateDirectory(repo);
        TaskWorktreesTests.Git(repo, "init", "-q", "-b", "main");
        // A local identity lets commits succeed on machines that have no global git user
        // configured.
        TaskWorktreesTests.Git(repo, "config", "user.email", "t@example.com");
        TaskWorktreesTests.Git(repo, "config", "user.name", "t");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "a");
        TaskWorktreesTests.Git(repo, "add", "-A");
        TaskWorktreesTests.Git(repo, "commit", "-qm", "start");
        var worktree = Path.Combine(profile.Paths.RootDirectory, "wt");
        // The worktree lies outside repo but still belongs to it, so the fix branch can later be
        // merged into main.
        TaskWorktreesTests.Git(repo, "worktree", "add", "-q", "-b", "milevan/fix", worktree);
        File.WriteAllText(Path.Combine(worktree, "fix.txt"), "fixed");
        var commit = await SelfImprovementGit.CommitAllAsync(worktree, "Fix: it");
        var backlog = new JsonFileSelfImprovementBacklog(profile.Paths.SelfImprovementDirectory);
        // The factory runs only when no item has fingerprint fp, and i => i leaves an existing
        // item unchanged.
        var (item, _) = await backlog.UpsertByFingerprintAsync("fp", () => new SelfImprovementItem
        {
            Id = "item1", Fingerprint = "fp", Title = "It breaks", Stage = SelfImprovementStage.ProposedForReview,
            Branch = "milevan/fix", Commit = commit, WorktreePath = worktree, Evidence = "checks passed",
        }, i => i);
        var rebuild = new MileVanRebuild(profile.Paths, () => new SelfImprovementOptions(), backlog);

        // An uncommitted file makes the main checkout dirty, and the merge requested for this item
        // is expected to be postponed.
        File.WriteAllText(Path.Combine(repo, "draft.txt"), "unsaved work");
        var postponed = Assert.Single(await rebuild.MergeVerifiedAsync(repo, default, new HashSet<string> { item.Id }));
        Assert.False(postponed.Merged);
        Assert.Equal(SelfImprovementStage.ProposedForReview, (await backlog.GetAsync(item.Id)).Stage);

        File.Delete(Path.Combine(repo, "draft.txt"));
        Assert.True(Assert.Single(await rebuild.MergeVerifiedAsync(repo)).Merged);
        var merged = await backlog.GetAsync(item.Id);
        // After the merge the worktree path is cleared and the item waits for install.
        Assert.Equal((SelfImprovementStage.MergedPendingInstall, null), (merged.Stage, merged.WorktreePath));
        Assert.True(File.Exists(Path.Combine(repo, "fix.txt")));
        Assert.False(Directory.Exists(worktree));
    }
}

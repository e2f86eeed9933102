/*
 * Drives the task worktree helpers against real git repositories made in the temp folder. Each
 * test lists the branches of a one-commit repository, prepares a worktree path for a task and
 * materializes it, then checks a later step. One test checks that a binding survives ordinary
 * edits but not a branch switch or a worktree recreated at the same path. Another checks that a
 * reviewed commit fast-forwards the destination only while the review still matches. The last
 * checks that uncommitted changes in the source are copied into the new worktree exactly as
 * previewed.
 */
using System.Diagnostics;
using MileVan.Tests.Hosting;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan.Tests.Coding;

public sealed class TaskWorktreesTests
{
    /// <summary>
    /// Runs git with each argument passed separately, fails the test with git's standard error on a
    /// nonzero exit, and returns trimmed standard output. Output is read to the end before
    /// WaitForExit so a full output pipe cannot hold the process open.
    /// </summary>
    internal static string Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return output.Trim();
    }

    /// <summary>
    /// Makes a repository on branch main with one commit of a.txt; the local user settings let the
    /// commit succeed without global git configuration.
    /// </summary>
    private static string Repository()
    {
        var repo = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "milevan-repo-" + Guid.NewGuid().ToString("N"))).FullName;
        Git(repo, "init", "-q", "-b", "main");
        Git(repo, "config", "user.email", "t@example.invalid");
        Git(repo, "config", "user.name", "t");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one\n");
        Git(repo, "add", ".");
        Git(repo, "commit", "-qm", "first");
        return repo;
    }

    [Fact]
    public async Task A_checked_worktree_stays_valid_as_files_change_but_not_once_replaced_or_moved_off_its_branch()
    {
        using var profile = new TempProfile();
        var repo = Repository();
        var choices = await TaskWorktrees.ListAsync(repo, default);
        var branch = Assert.Single(choices.Branches);
        var prepared = await TaskWorktrees.PrepareNewAsync(choices, branch, profile.Paths.WorktreesDirectory, "t2", default);
        await TaskWorktrees.MaterializeAsync(choices, branch, prepared, default);
        // The binding records identities of the common git directory and of the working tree, and
        // later validation compares against them.
        var binding = prepared with { CheckedCommonIdentity = TaskCreationIdentity.Capture(prepared.CommonGitDirectory), CheckedWorkingIdentity = TaskCreationIdentity.Capture(prepared.Worktree.Path, prepared.Worktree.WorkingRoot) };

        // A new file and a new folder are ordinary work and leave the binding valid.
        File.WriteAllText(Path.Combine(binding.Worktree.Path, "b.txt"), "new\n");
        Directory.CreateDirectory(Path.Combine(binding.Worktree.Path, "sub"));
        await TaskWorktrees.ValidateBindingAsync(binding, default);

        // Checking out another branch in the worktree makes the binding invalid; the checkout
        // after the assert returns to the task branch before the next case.
        Git(binding.Worktree.Path, "checkout", "-q", "-b", "elsewhere");
        await Assert.ThrowsAsync<TaskWorktreeUnavailableException>(() => TaskWorktrees.ValidateBindingAsync(binding, default));
        Git(binding.Worktree.Path, "checkout", "-q", binding.Worktree.Branch);
        // The folder is moved away and a fresh worktree is added at the same path on the same
        // branch, so only the identities captured above differ, and validation still throws.
        Directory.Move(binding.Worktree.Path, binding.Worktree.Path + "-old");
        Git(repo, "worktree", "add", "-q", "--force", binding.Worktree.Path, binding.Worktree.Branch);
        await Assert.ThrowsAsync<TaskWorktreeUnavailableException>(() => TaskWorktrees.ValidateBindingAsync(binding, default));
        Directory.Delete(repo, true);
    }

    [Fact]
    public async Task A_reviewed_task_commit_fast_forwards_its_destination_only_while_the_review_holds()
    {
        using var profile = new TempProfile();
        var repo = Repository();
        var choices = await TaskWorktrees.ListAsync(repo, default);
        var branch = Assert.Single(choices.Branches);
        var binding = await TaskWorktrees.PrepareNewAsync(choices, branch, profile.Paths.WorktreesDirectory, "t3", default);
        await TaskWorktrees.MaterializeAsync(choices, branch, binding, default);
        File.WriteAllText(Path.Combine(binding.Worktree.Path, "a.txt"), "two\n");
        Git(binding.Worktree.Path, "commit", "-qam", "task work");
        var scratch = Path.Combine(profile.Paths.RootDirectory, "scratch");

        // The review is taken after the first task commit.
        var review = await TaskWorktrees.ReviewAsync(binding, default);
        Assert.True(review.CanIntegrate, review.Summary);
        // A commit made after the review makes that review stale, so integrating with it throws.
        File.WriteAllText(Path.Combine(binding.Worktree.Path, "a.txt"), "three\n");
        Git(binding.Worktree.Path, "commit", "-qam", "more work");
        await Assert.ThrowsAsync<InvalidOperationException>(() => TaskWorktrees.IntegrateAsync(binding, review, scratch, "op1", default));
        // The refused operation op1 still reports as settled.
        Assert.True(await TaskWorktrees.IntegrationIsSettledAsync(binding, review, "op1", default));

        // A fresh review covers the newest commit, and integrating it fast-forwards main, so a.txt
        // in the main checkout reads three.
        review = await TaskWorktrees.ReviewAsync(binding, default);
        await TaskWorktrees.IntegrateAsync(binding, review, scratch, "op2", default);
        Assert.Equal("three", File.ReadAllText(Path.Combine(repo, "a.txt")).Trim());
        Assert.True(await TaskWorktrees.IntegrationIsSettledAsync(binding, review, "op2", default));
        // After integration the worktree can be removed and its folder is gone.
        Assert.True((await TaskWorktrees.TryRemoveAsync(binding, default)).Removed);
        Assert.False(Directory.Exists(binding.Worktree.Path));
        Directory.Delete(repo, true);
    }

    [Fact]
    public async Task Current_changes_are_copied_into_a_new_worktree_only_as_previewed()
    {
        using var profile = new TempProfile();
        var repo = Repository();
        // One tracked edit and one untracked file in the main checkout are the changes to carry
        // over.
        File.WriteAllText(Path.Combine(repo, "a.txt"), "edited\n");
        File.WriteAllText(Path.Combine(repo, "new.txt"), "untracked\n");
        var choices = await TaskWorktrees.ListAsync(repo, default);
        var branch = Assert.Single(choices.Branches);
        var scratch = Path.Combine(profile.Paths.RootDirectory, "snapshots");
        var preview = await TaskWorktreeSnapshot.PreviewAsync(choices, branch, scratch, default);
        // Each preview entry pairs a path with two status characters and a flag: the edited file
        // shows '.' and 'M', the untracked one '?' and '?' with the flag set.
        Assert.Equal([new TaskWorktreeSnapshotFile("a.txt", '.', 'M', false), new TaskWorktreeSnapshotFile("new.txt", '?', '?', true)], preview.Files);
        // The binding is tagged with a snapshot owner for the current process before the snapshot
        // is applied.
        var binding = (await TaskWorktrees.PrepareNewAsync(choices, branch, profile.Paths.WorktreesDirectory, "t1", default)) with { SnapshotOwner = TaskWorktreeSnapshotOwner.CurrentProcess() };
        // The selection lists only new.txt, yet the asserts below show the tracked edit to a.txt
        // is applied too.
        using var snapshot = await TaskWorktreeSnapshot.CaptureAsync(choices, branch, new(preview, ["new.txt"]), scratch, default);

        // The source is verified unchanged before the worktree is materialized, and the
        // publication and binding are verified while the publication is still open.
        await snapshot.VerifySourceAsync(choices, branch, default);
        await TaskWorktrees.MaterializeAsync(choices, branch, binding, default);
        using (var publication = await snapshot.ApplyAsync(binding, default))
        {
            await publication.VerifyAsync(default);
            await TaskWorktrees.ValidateBindingAsync(binding, default);
        }

        Assert.Equal("edited", File.ReadAllText(Path.Combine(binding.Worktree.Path, "a.txt")).Trim());
        Assert.Equal("untracked", File.ReadAllText(Path.Combine(binding.Worktree.Path, "new.txt")).Trim());
        // Changing the source after capture makes source verification throw.
        File.WriteAllText(Path.Combine(repo, "a.txt"), "changed again\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => snapshot.VerifySourceAsync(choices, branch, default));
        Directory.Delete(repo, true);
    }
}

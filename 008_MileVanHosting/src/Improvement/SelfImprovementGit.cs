using SydeTor.Coding.Agents;

namespace MileVan.Hosting.Improvement;

/// <summary>The git steps of a self-improvement cycle and of shipping its verified fix, run with the git on the path.</summary>
public static class SelfImprovementGit
{
    /// <summary>Whether the checkout at <paramref name="path"/> holds uncommitted or untracked changes.</summary>
    public static async Task<bool> HasChangesAsync(string path, CancellationToken ct = default)
        => (await TaskWorktrees.GitAsync(path, ct, "status", "--porcelain", "--untracked-files=all").ConfigureAwait(false)).Trim().Length > 0;

    /// <summary>The commit checked out at <paramref name="repositoryRoot"/>; null when it has none.</summary>
    public static async Task<string?> HeadAsync(string repositoryRoot, CancellationToken ct = default)
    {
        var (exit, output, _) = await TaskWorktrees.RunAsync(repositoryRoot, ct, null, "rev-parse", "--verify", "HEAD").ConfigureAwait(false);
        return exit == 0 ? TaskWorktrees.Text(output).Trim() : null;
    }

    /// <summary>Stages everything in the worktree, commits it with <paramref name="message"/> and returns the commit.</summary>
    public static async Task<string> CommitAllAsync(string path, string message, CancellationToken ct = default)
    {
        await TaskWorktrees.GitAsync(path, ct, "add", "-A").ConfigureAwait(false);
        await TaskWorktrees.GitAsync(path, ct, "commit", "-m", message).ConfigureAwait(false);
        return (await HeadAsync(path, ct).ConfigureAwait(false))
            ?? throw new InvalidOperationException("The commit could not be read back.");
    }

    /// <summary>
    /// Merges <paramref name="branch"/> into the checked-out branch with a merge commit; a merge that stops on a
    /// conflict is aborted, leaving the checkout as it was.
    /// </summary>
    public static async Task<(bool Merged, string Message)> MergeAsync(string repositoryRoot, string branch, string message,
        CancellationToken ct = default)
    {
        if (await HasChangesAsync(repositoryRoot, ct).ConfigureAwait(false))
            return (false, "The source checkout has uncommitted work.");
        var (exit, _, error) = await TaskWorktrees.RunAsync(repositoryRoot, ct, null, "merge", "--no-ff", "-m", message, branch).ConfigureAwait(false);
        if (exit == 0) return (true, $"Merged {branch}.");
        await TaskWorktrees.RunAsync(repositoryRoot, CancellationToken.None, null, "merge", "--abort").ConfigureAwait(false);
        return (false, $"Merging {branch} failed: {FirstLine(error)}");
    }

    /// <summary>
    /// Brings the exact verified <paramref name="commit"/> into the checked-out branch by fast-forward only, when
    /// <paramref name="branch"/> still ends at it; afterwards the checkout's HEAD is that commit.
    /// </summary>
    public static async Task<(bool Merged, string Message)> TryApplyVerifiedAsync(string repositoryRoot, string branch, string commit,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(commit))
            return (false, "The repair has no verified commit.");
        var (tipExit, tip, _) = await TaskWorktrees.RunAsync(repositoryRoot, ct, null, "rev-parse", "--verify", branch + "^{commit}").ConfigureAwait(false);
        if (tipExit != 0 || !TaskWorktrees.Text(tip).Trim().Equals(commit, StringComparison.OrdinalIgnoreCase))
            return (false, $"The branch {branch} no longer ends at the verified commit.");
        var (exit, _, error) = await TaskWorktrees.RunAsync(repositoryRoot, ct, null, "merge", "--ff-only", commit).ConfigureAwait(false);
        if (exit != 0)
            return (false, $"The verified repair cannot fast-forward the source checkout: {FirstLine(error)}");
        return string.Equals(await HeadAsync(repositoryRoot, ct).ConfigureAwait(false), commit, StringComparison.OrdinalIgnoreCase)
            ? (true, $"Fast-forwarded to verified commit {commit[..Math.Min(10, commit.Length)]}.")
            : (false, "The source checkout moved past the verified repair.");
    }

    /// <summary>
    /// Fast-forwards the checked-out branch to <paramref name="branch"/>, only while it is still at
    /// <paramref name="baseCommit"/>, where the cycle started.
    /// </summary>
    public static async Task<(bool Merged, string Message)> TryFastForwardAsync(string repositoryRoot, string branch, string baseCommit,
        CancellationToken ct = default)
    {
        var head = await HeadAsync(repositoryRoot, ct).ConfigureAwait(false);
        if (!string.Equals(head, baseCommit, StringComparison.OrdinalIgnoreCase))
            return (false, "Not merged: the checked-out branch moved since the cycle started.");
        if (await HasChangesAsync(repositoryRoot, ct).ConfigureAwait(false))
            return (false, "Not merged: the source checkout has uncommitted work.");
        var (exit, _, error) = await TaskWorktrees.RunAsync(repositoryRoot, ct, null, "merge", "--ff-only", branch).ConfigureAwait(false);
        return exit == 0
            ? (true, $"Fast-forwarded the checked-out branch to {branch}.")
            : (false, $"Not merged: {FirstLine(error)}");
    }

    /// <summary>
    /// Removes the worktree at <paramref name="worktreePath"/> (and, with <paramref name="deleteBranch"/>, its
    /// branch); returns why something was kept, or null when all is gone.
    /// </summary>
    public static async Task<string?> RemoveWorktreeAsync(string repositoryRoot, string worktreePath, string? branch,
        bool deleteBranch = false, CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(worktreePath))
        {
            var (exit, _, error) = await TaskWorktrees.RunAsync(repositoryRoot, cancellationToken, null, "worktree", "remove", "--force", worktreePath)
                .ConfigureAwait(false);
            if (exit != 0) return FirstLine(error);
        }
        await TaskWorktrees.RunAsync(repositoryRoot, cancellationToken, null, "worktree", "prune").ConfigureAwait(false);
        if (deleteBranch && !string.IsNullOrWhiteSpace(branch))
        {
            var (exit, _, error) = await TaskWorktrees.RunAsync(repositoryRoot, cancellationToken, null, "branch", "-D", branch).ConfigureAwait(false);
            if (exit != 0) return "The branch was kept: " + FirstLine(error);
        }
        return null;
    }

    private static string FirstLine(string text) =>
        text.Trim().Split('\n', 2)[0].Trim() is { Length: > 0 } line ? line : "git refused.";
}

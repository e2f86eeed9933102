namespace SydeTor.Coding.Agents;

/// <summary>
/// A git worktree an isolated agent works in: its folder, its branch, the commit it started from,
/// and what it holds beyond that commit as last inspected.
/// </summary>
public sealed record AgentWorktree
{
    /// <summary>The worktree folder.</summary>
    public required string Path { get; init; }

    /// <summary>The branch checked out in it.</summary>
    public required string Branch { get; init; }

    /// <summary>Top level of the checkout the worktree was made from.</summary>
    public required string RepositoryRoot { get; init; }

    /// <summary>Where the agent works: the folder in the worktree that matches the original working folder.</summary>
    public required string WorkingRoot { get; init; }

    /// <summary>The commit the branch was made from.</summary>
    public required string BaseCommit { get; init; }

    public bool HasUncommittedChanges { get; init; }

    /// <summary>Commits on the branch since <see cref="BaseCommit"/>.</summary>
    public int CommitsAhead { get; init; }
}

/// <summary>Whether a worktree was removed, and a sentence saying what happened.</summary>
public sealed record AgentWorktreeCleanup(bool Removed, string Message);

/// <summary>What a worktree holds now.</summary>
public sealed record AgentWorktreeStatus(bool HasUncommittedChanges, int CommitsAhead);

/// <summary>Creates, inspects and removes agent worktrees with git.</summary>
public static class AgentWorktrees
{
    /// <summary>Branch prefix for agent worktrees.</summary>
    public const string DefaultBranchPrefix = "milevan/agent-";

    /// <summary>
    /// Makes a worktree of <paramref name="repositoryRoot"/>'s checkout at its HEAD, on a new branch,
    /// in <paramref name="worktreesDirectory"/>. Throws <see cref="InvalidOperationException"/> when
    /// git refuses.
    /// </summary>
    public static async Task<AgentWorktree> CreateAsync(
        string repositoryRoot, string worktreesDirectory, string name, CancellationToken ct,
        string branchPrefix = DefaultBranchPrefix)
    {
        var top = (await GitAsync(repositoryRoot, ct, "rev-parse", "--show-toplevel").ConfigureAwait(false)).Trim();
        var head = (await GitAsync(top, ct, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        var safe = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '-').ToArray());
        var branch = branchPrefix + safe;
        var path = Path.Combine(worktreesDirectory, safe);
        Directory.CreateDirectory(worktreesDirectory);
        await GitAsync(top, ct, "worktree", "add", "-b", branch, path, head).ConfigureAwait(false);
        var relative = Path.GetRelativePath(top, Path.GetFullPath(repositoryRoot));
        return new AgentWorktree
        {
            Path = path,
            Branch = branch,
            RepositoryRoot = top,
            WorkingRoot = relative == "." ? path : Path.Combine(path, relative),
            BaseCommit = head,
        };
    }

    /// <summary>Reads whether the worktree has uncommitted changes and how many commits it is ahead of its base.</summary>
    public static async Task<AgentWorktreeStatus> InspectAsync(AgentWorktree worktree, CancellationToken ct)
    {
        var status = await GitAsync(worktree.Path, ct, "status", "--porcelain").ConfigureAwait(false);
        var ahead = await GitAsync(worktree.Path, ct, "rev-list", "--count", worktree.BaseCommit + "..HEAD").ConfigureAwait(false);
        return new AgentWorktreeStatus(
            status.Trim().Length > 0,
            int.TryParse(ahead.Trim(), out var count) ? count : 0);
    }

    /// <summary>
    /// Removes the worktree when it is clean and its branch is merged into the checkout it came
    /// from; otherwise keeps it and says why. <paramref name="deleteBranch"/> also deletes the
    /// merged branch.
    /// </summary>
    public static async Task<AgentWorktreeCleanup> TryRemoveAsync(
        AgentWorktree worktree, CancellationToken ct, bool deleteBranch = false)
    {
        if (!Directory.Exists(worktree.Path))
            return new AgentWorktreeCleanup(true, $"The agent's worktree {worktree.Path} was already gone.");
        var status = await InspectAsync(worktree, ct).ConfigureAwait(false);
        if (status.HasUncommittedChanges)
            return Kept(worktree, "it has uncommitted changes");
        if (!await IsMergedAsync(worktree, ct).ConfigureAwait(false))
            return Kept(worktree, $"its {status.CommitsAhead} commit(s) are not merged");

        await GitAsync(worktree.RepositoryRoot, ct, "worktree", "remove", worktree.Path).ConfigureAwait(false);
        if (deleteBranch)
            await GitAsync(worktree.RepositoryRoot, ct, "branch", "-d", worktree.Branch).ConfigureAwait(false);
        return new AgentWorktreeCleanup(true, $"Removed the agent's worktree {worktree.Path}.");
    }

    private static async Task<bool> IsMergedAsync(AgentWorktree worktree, CancellationToken ct)
    {
        try
        {
            await GitAsync(worktree.RepositoryRoot, ct, "merge-base", "--is-ancestor", worktree.Branch, "HEAD")
                .ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static AgentWorktreeCleanup Kept(AgentWorktree worktree, string reason) =>
        new(false, $"Kept the agent's worktree {worktree.Path} (branch {worktree.Branch}): {reason}.");

    /// <summary>Runs git and returns its output; a non-zero exit throws <see cref="InvalidOperationException"/> with git's message.</summary>
    internal static Task<string> GitAsync(string directory, CancellationToken ct, params string[] args) =>
        TaskWorktrees.GitAsync(directory, ct, args);
}

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Processes;
using SydeTor.Abstractions.Scheduling;
using SydeTor.Coding.Ide;

namespace SydeTor.Coding.Agents;

/// <summary>
/// The git side of task checkouts: reads a project's choices, prepares, makes, checks, compares, integrates
/// and removes the checkout a task is bound to. Every step runs git in the checkout concerned; a refusal
/// throws <see cref="InvalidOperationException"/> with the reason.
/// </summary>
public static class TaskWorktrees
{
    /// <summary>Branch prefix for the worktrees made for tasks.</summary>
    public const string BranchPrefix = "milevan/task-";

    const string SnapshotFence = "milevan-snapshot-owner";
    const string IntegrationAction = "milevan integrate ";

    /// <summary>A ref as people read it: <c>refs/heads/main</c> gives <c>main</c>, <c>refs/remotes/origin/x</c> gives <c>origin/x</c>.</summary>
    public static string ShortRef(string reference)
        => reference.StartsWith("refs/heads/", StringComparison.Ordinal) ? reference["refs/heads/".Length..]
            : reference.StartsWith("refs/remotes/", StringComparison.Ordinal) ? reference["refs/remotes/".Length..]
            : reference.StartsWith("refs/", StringComparison.Ordinal) ? reference["refs/".Length..]
            : reference;

    /// <summary>Reads the checkout that holds <paramref name="projectPath"/>, its local branches and the other linked checkouts.</summary>
    public static async Task<TaskWorktreeChoices> ListAsync(string projectPath, CancellationToken ct)
    {
        var project = PhysicalPathIdentity.Resolve(projectPath);
        var top = PhysicalPathIdentity.Resolve((await GitAsync(project, ct, "rev-parse", "--show-toplevel").ConfigureAwait(false)).Trim());
        var common = PhysicalPathIdentity.Resolve((await GitAsync(top, ct, "rev-parse", "--path-format=absolute", "--git-common-dir").ConfigureAwait(false)).Trim());
        var destination = await ReadCheckoutAsync(top, ct).ConfigureAwait(false);
        var branches = (await GitAsync(top, ct, "for-each-ref", "--format=%(refname)%09%(objectname)", "refs/heads").ConfigureAwait(false))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Select(parts => new TaskBranch(parts[0], parts[1]))
            .ToArray();
        var borrowable = new List<TaskCheckout>();
        // Porcelain records are separated by a blank line; bare, detached-less and prunable entries are skipped.
        foreach (var record in (await GitAsync(top, ct, "worktree", "list", "--porcelain").ConfigureAwait(false)).Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = record.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            string? Value(string key) => lines.FirstOrDefault(line => line.StartsWith(key + " ", StringComparison.Ordinal))?[(key.Length + 1)..];
            if (Value("worktree") is not { } path || Value("HEAD") is not { } head || lines.Any(line => line is "bare" || line.StartsWith("prunable", StringComparison.Ordinal))) continue;
            if (!Directory.Exists(path) || SamePath(PhysicalPathIdentity.Resolve(path), top)) continue;
            borrowable.Add(new TaskCheckout(PhysicalPathIdentity.Resolve(path), Value("branch") ?? "HEAD", head));
        }
        return new TaskWorktreeChoices(project, destination, common, branches, borrowable);
    }

    /// <summary>
    /// The binding of a new worktree for task <paramref name="id"/> under <paramref name="worktreesDirectory"/>,
    /// on a new branch at <paramref name="branch"/>'s commit. Nothing is made yet; see <see cref="MaterializeAsync"/>.
    /// </summary>
    public static async Task<TaskWorktreeBinding> PrepareNewAsync(TaskWorktreeChoices choices, TaskBranch branch, string worktreesDirectory, string id, CancellationToken ct)
    {
        await GitAsync(choices.Destination.Path, ct, "rev-parse", "--verify", "--quiet", branch.Commit + "^{commit}").ConfigureAwait(false);
        var safe = new string(id.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
        var path = Path.Combine(Path.GetFullPath(worktreesDirectory), safe);
        return Bind(choices, new AgentWorktree
        {
            Path = path,
            Branch = BranchPrefix + safe,
            RepositoryRoot = choices.Destination.Path,
            WorkingRoot = Within(choices, path),
            BaseCommit = branch.Commit,
        }, TaskWorktreeOwnership.Owned);
    }

    /// <summary>The binding of an existing linked checkout the task borrows; it must still be on the offered ref and commit.</summary>
    public static async Task<TaskWorktreeBinding> BorrowAsync(TaskWorktreeChoices choices, TaskCheckout checkout, CancellationToken ct)
    {
        if (!choices.Borrowable.Contains(checkout)) throw new InvalidOperationException("The selected checkout is not a linked worktree of this project.");
        if (await ReadCheckoutAsync(checkout.Path, ct).ConfigureAwait(false) != checkout)
            throw new InvalidOperationException("The selected checkout moved. Refresh the worktree choices.");
        return Bind(choices, new AgentWorktree
        {
            Path = checkout.Path,
            Branch = ShortRef(checkout.Ref),
            RepositoryRoot = choices.Destination.Path,
            WorkingRoot = Within(choices, checkout.Path),
            BaseCommit = checkout.Commit,
        }, TaskWorktreeOwnership.Borrowed);
    }

    /// <summary>The binding of the project's own checkout, for a task that works where the project is.</summary>
    public static async Task<TaskWorktreeBinding> UseLocalAsync(TaskWorktreeChoices choices, CancellationToken ct)
    {
        if (await ReadCheckoutAsync(choices.Destination.Path, ct).ConfigureAwait(false) != choices.Destination)
            throw new InvalidOperationException("The project's checkout moved. Refresh the worktree choices.");
        return Bind(choices, new AgentWorktree
        {
            Path = choices.Destination.Path,
            Branch = ShortRef(choices.Destination.Ref),
            RepositoryRoot = choices.Destination.Path,
            WorkingRoot = choices.ProjectPath,
            BaseCommit = choices.Destination.Commit,
        }, TaskWorktreeOwnership.Local);
    }

    /// <summary>Refuses a new worktree whose folder or branch already exists.</summary>
    public static async Task RequireUnusedTaskTargetAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        if (Directory.Exists(binding.Worktree.Path) || File.Exists(binding.Worktree.Path))
            throw new InvalidOperationException($"The folder {binding.Worktree.Path} already exists.");
        var (exit, _, _) = await RunAsync(binding.DestinationPath, ct, null, "show-ref", "--verify", "--quiet", "refs/heads/" + binding.Worktree.Branch).ConfigureAwait(false);
        if (exit == 0) throw new InvalidOperationException($"The branch {binding.Worktree.Branch} already exists.");
    }

    /// <summary>Makes the prepared worktree: its branch at <paramref name="branch"/>'s commit, checked out in its folder.</summary>
    public static async Task MaterializeAsync(TaskWorktreeChoices choices, TaskBranch branch, TaskWorktreeBinding binding, CancellationToken ct)
    {
        if (binding.Worktree.BaseCommit != branch.Commit) throw new InvalidOperationException("The worktree was prepared from another commit.");
        Directory.CreateDirectory(Path.GetDirectoryName(binding.Worktree.Path)!);
        await GitAsync(choices.Destination.Path, ct, "worktree", "add", "-b", binding.Worktree.Branch, binding.Worktree.Path, branch.Commit).ConfigureAwait(false);
    }

    /// <summary>Whether an interrupted creation already left the whole worktree: its folder, in this repository, on its branch.</summary>
    public static async Task<bool> CanPublishInterruptedAsync(TaskWorktreeBinding pending, CancellationToken ct)
    {
        if (!Directory.Exists(pending.Worktree.Path)) return false;
        var (exit, output, _) = await RunAsync(pending.Worktree.Path, ct, null, "rev-parse", "--path-format=absolute", "--git-common-dir", "--abbrev-ref", "HEAD").ConfigureAwait(false);
        var lines = Text(output).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return exit == 0 && lines.Length == 2 && SamePath(PhysicalPathIdentity.Resolve(lines[0].Trim()), pending.CommonGitDirectory) && lines[1].Trim() == pending.Worktree.Branch;
    }

    /// <summary>
    /// Throws <see cref="TaskWorktreeUnavailableException"/> unless the bound checkout is still there, belongs to the
    /// same repository, still has the identities checked at publication, is on the task's branch when the task
    /// owns it, and is not being filled by another process.
    /// </summary>
    public static async Task ValidateBindingAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        var worktree = binding.Worktree;
        if (!Directory.Exists(worktree.Path) || !Directory.Exists(worktree.WorkingRoot))
            throw new TaskWorktreeUnavailableException("The task's working folder is unavailable.");
        var (exit, output, _) = await RunAsync(worktree.Path, ct, null, "rev-parse", "--path-format=absolute", "--git-common-dir", "--abbrev-ref", "HEAD").ConfigureAwait(false);
        var lines = Text(output).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (exit != 0 || lines.Length != 2 || !SamePath(PhysicalPathIdentity.Resolve(lines[0].Trim()), PhysicalPathIdentity.Resolve(binding.CommonGitDirectory)))
            throw new TaskWorktreeUnavailableException("The task's checkout no longer belongs to its repository.");
        if (binding.Ownership is TaskWorktreeOwnership.Owned or TaskWorktreeOwnership.Child && lines[1].Trim() != worktree.Branch)
            throw new TaskWorktreeUnavailableException($"The task's worktree is no longer on its branch {worktree.Branch}.");
        if (binding.CheckedCommonIdentity is { } common && TaskCreationIdentity.Capture(binding.CommonGitDirectory) != common
            || binding.CheckedWorkingIdentity is { } working && TaskCreationIdentity.Capture(worktree.Path, worktree.WorkingRoot) != working)
            throw new TaskWorktreeUnavailableException("The task's recorded checkout changed. Reopen the task before continuing.");
        if (await ReadFenceAsync(binding, ct).ConfigureAwait(false) is { } owner && owner != TaskWorktreeSnapshotOwner.CurrentProcess())
            throw new TaskWorktreeUnavailableException(IsRunning(owner)
                ? "Another process is still copying current changes into this worktree."
                : "Copying current changes into this worktree was interrupted. Reopen the task to recover it.");
    }

    /// <summary>
    /// Clears a snapshot fence left by a process that has exited; the task was published only after its copy was
    /// verified. A fence still held by another running process is refused.
    /// </summary>
    public static async Task RecoverSnapshotFenceAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        if (await ReadFenceAsync(binding, ct).ConfigureAwait(false) is not { } owner || owner == TaskWorktreeSnapshotOwner.CurrentProcess()) return;
        if (IsRunning(owner)) throw new TaskWorktreeUnavailableException("Another process is still copying current changes into this worktree.");
        File.Delete(await FencePathAsync(binding.Worktree.Path, ct).ConfigureAwait(false));
    }

    /// <summary>Compares the task's checkout with its destination.</summary>
    public static async Task<TaskWorktreeReview> ReviewAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        await ValidateBindingAsync(binding, ct).ConfigureAwait(false);
        var source = (await GitAsync(binding.Worktree.Path, ct, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        var dirty = (await GitAsync(binding.Worktree.Path, ct, "status", "--porcelain").ConfigureAwait(false)).Trim().Length > 0;
        var destination = await DestinationCommitAsync(binding, ct).ConfigureAwait(false);
        var ahead = int.Parse((await GitAsync(binding.DestinationPath, ct, "rev-list", "--count", destination + ".." + source).ConfigureAwait(false)).Trim());
        var behind = int.Parse((await GitAsync(binding.DestinationPath, ct, "rev-list", "--count", source + ".." + destination).ConfigureAwait(false)).Trim());
        var destinationClean = (await GitAsync(binding.DestinationPath, ct, "status", "--porcelain", "--untracked-files=no").ConfigureAwait(false)).Trim().Length == 0;
        var changes = (await GitAsync(binding.DestinationPath, ct, "diff", "--stat", destination, source).ConfigureAwait(false)).TrimEnd();
        var onDestination = await CurrentRefAsync(binding.DestinationPath, ct).ConfigureAwait(false) == binding.DestinationRef;
        var canIntegrate = binding.Ownership == TaskWorktreeOwnership.Owned && !dirty && ahead > 0 && behind == 0 && destinationClean && onDestination;
        var summary = $"{ahead} commit(s) ahead of {ShortRef(binding.DestinationRef)} and {behind} behind."
            + (dirty ? " The worktree has uncommitted changes." : "")
            + (!destinationClean ? " The destination checkout has uncommitted changes." : "")
            + (!onDestination ? $" The destination checkout is no longer on {ShortRef(binding.DestinationRef)}." : "")
            + (ahead > 0 && behind > 0 ? " The destination moved on, so it cannot be fast-forwarded." : "");
        return new TaskWorktreeReview(source, destination, dirty, canIntegrate, summary, changes);
    }

    /// <summary>
    /// Fast-forwards the destination checkout to the reviewed task commit. A review that no longer holds is
    /// refused before git changes anything; a git failure while moving the destination throws
    /// <see cref="TaskWorktreeIntegrationException"/>. The reflog entry carries <paramref name="operationId"/>.
    /// </summary>
    public static async Task IntegrateAsync(TaskWorktreeBinding expected, TaskWorktreeReview reviewed, string scratchRoot, string operationId, CancellationToken ct)
    {
        Directory.CreateDirectory(scratchRoot);
        var lockPath = Path.Combine(scratchRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(PhysicalPathIdentity.Resolve(expected.DestinationPath)))) + ".lock");
        using var lease = ExclusiveFileLease.TryOpen(lockPath) ?? throw new InvalidOperationException("Another integration into this checkout is running.");
        var current = await ReviewAsync(expected, ct).ConfigureAwait(false);
        if (!current.CanIntegrate || current.SourceCommit != reviewed.SourceCommit || current.DestinationCommit != reviewed.DestinationCommit)
            throw new InvalidOperationException("The worktree or its destination changed since the comparison. Compare again before integrating.");
        var (exit, _, error) = await RunAsync(expected.DestinationPath, CancellationToken.None, new Dictionary<string, string> { ["GIT_REFLOG_ACTION"] = IntegrationAction + operationId },
            "merge", "--ff-only", "--no-edit", reviewed.SourceCommit).ConfigureAwait(false);
        if (exit != 0 || await DestinationCommitAsync(expected, CancellationToken.None).ConfigureAwait(false) != reviewed.SourceCommit)
            throw new TaskWorktreeIntegrationException($"Git could not fast-forward {expected.DestinationPath}. {error.Trim()}".Trim());
    }

    /// <summary>
    /// Whether an interrupted integration has a known outcome: the destination is at the reviewed task commit,
    /// or it is still clean at the reviewed destination commit and this operation never moved it.
    /// </summary>
    public static async Task<bool> IntegrationIsSettledAsync(TaskWorktreeBinding binding, TaskWorktreeReview reviewed, string operationId, CancellationToken ct)
    {
        var destination = await DestinationCommitAsync(binding, ct).ConfigureAwait(false);
        if (destination == reviewed.SourceCommit) return true;
        if (destination != reviewed.DestinationCommit) return false;
        var clean = (await GitAsync(binding.DestinationPath, ct, "status", "--porcelain", "--untracked-files=no").ConfigureAwait(false)).Trim().Length == 0;
        var (_, log, _) = await RunAsync(binding.DestinationPath, ct, null, "reflog", "show", "--format=%gs", binding.DestinationRef == "HEAD" ? "HEAD" : binding.DestinationRef).ConfigureAwait(false);
        return clean && !Text(log).Contains(IntegrationAction + operationId, StringComparison.Ordinal);
    }

    /// <summary>Says where an interrupted integration left the destination and what to do.</summary>
    public static async Task<string> DescribeIntegrationRecoveryAsync(TaskWorktreeBinding binding, TaskWorktreeReview reviewed, CancellationToken ct)
    {
        string now;
        try { now = await DestinationCommitAsync(binding, ct).ConfigureAwait(false); }
        catch (InvalidOperationException exception) { now = "unreadable (" + exception.Message + ")"; }
        return $"An integration into {binding.DestinationPath} ({ShortRef(binding.DestinationRef)}) was interrupted. It was expected at {reviewed.DestinationCommit} or {reviewed.SourceCommit} and is at {now}. Inspect the checkout, then compare the worktree again.";
    }

    /// <summary>
    /// Removes a worktree made for a task that was never published: its folder and its branch, only while they
    /// hold nothing beyond the starting commit. A borrowed or local checkout is left as it is.
    /// </summary>
    public static async Task DiscardUnpublishedAsync(TaskWorktreeBinding task, CancellationToken ct)
    {
        if (task.Ownership != TaskWorktreeOwnership.Owned) return;
        var worktree = task.Worktree;
        if (Directory.Exists(worktree.Path))
        {
            var status = await AgentWorktrees.InspectAsync(worktree, ct).ConfigureAwait(false);
            if (status.HasUncommittedChanges || status.CommitsAhead > 0) throw new InvalidOperationException("It holds changes.");
            await GitAsync(task.DestinationPath, ct, "worktree", "remove", worktree.Path).ConfigureAwait(false);
        }
        else await GitAsync(task.DestinationPath, ct, "worktree", "prune").ConfigureAwait(false);
        var (exit, output, _) = await RunAsync(task.DestinationPath, ct, null, "rev-parse", "--verify", "--quiet", "refs/heads/" + worktree.Branch).ConfigureAwait(false);
        if (exit != 0) return;
        if (Text(output).Trim() != worktree.BaseCommit) throw new InvalidOperationException($"Its branch {worktree.Branch} holds commits.");
        await GitAsync(task.DestinationPath, ct, "branch", "-D", worktree.Branch).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the task's own worktree and branch when it is clean and merged into its destination; otherwise
    /// keeps it and says why. A borrowed or local checkout is never removed.
    /// </summary>
    public static async Task<AgentWorktreeCleanup> TryRemoveAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        if (binding.Ownership != TaskWorktreeOwnership.Owned)
            return new AgentWorktreeCleanup(false, $"The task works in {binding.Worktree.Path}, which it does not own; it was left in place.");
        return await AgentWorktrees.TryRemoveAsync(binding.Worktree with { RepositoryRoot = binding.DestinationPath }, ct, deleteBranch: true).ConfigureAwait(false);
    }

    /// <summary>Runs git and returns its output; a non-zero exit throws <see cref="InvalidOperationException"/> with git's message.</summary>
    internal static async Task<string> GitAsync(string directory, CancellationToken ct, params string[] args)
    {
        var (exit, output, error) = await RunAsync(directory, ct, null, args).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException(error.Trim() is { Length: > 0 } message ? message : $"git {args[0]} exited with status {exit}.");
        return Text(output);
    }

    /// <summary>Runs git in <paramref name="directory"/> and returns its exit code, raw output and error text.</summary>
    internal static async Task<(int Exit, byte[] Output, string Error)> RunAsync(string directory, CancellationToken ct, IReadOnlyDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("git could not be started.");
        using var buffer = new MemoryStream();
        var output = process.StandardOutput.BaseStream.CopyToAsync(buffer, ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        try { await Task.WhenAll(output, error, process.WaitForExitAsync(ct)).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        return (process.ExitCode, buffer.ToArray(), await error.ConfigureAwait(false));
    }

    internal static string Text(byte[] output) => Encoding.UTF8.GetString(output);

    /// <summary>The fence file in the worktree's own git folder that marks a snapshot copy in progress.</summary>
    internal static async Task<string> FencePathAsync(string worktreePath, CancellationToken ct)
        => Path.Combine((await GitAsync(worktreePath, ct, "rev-parse", "--absolute-git-dir").ConfigureAwait(false)).Trim(), SnapshotFence);

    static async Task<TaskWorktreeSnapshotOwner?> ReadFenceAsync(TaskWorktreeBinding binding, CancellationToken ct)
    {
        if (binding.SnapshotOwner is null) return null;
        var path = await FencePathAsync(binding.Worktree.Path, ct).ConfigureAwait(false);
        if (!File.Exists(path)) return null;
        var parts = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && int.TryParse(parts[0], out var id) && long.TryParse(parts[1], out var ticks) ? new(id, ticks) : new(0, 0);
    }

    /// <summary>A process id can be reused, so the owner counts as running only with the same start time.</summary>
    static bool IsRunning(TaskWorktreeSnapshotOwner owner)
    {
        try
        {
            using var process = Process.GetProcessById(owner.ProcessId);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == owner.StartTicksUtc;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    static async Task<TaskCheckout> ReadCheckoutAsync(string path, CancellationToken ct)
        => new(PhysicalPathIdentity.Resolve(path), await CurrentRefAsync(path, ct).ConfigureAwait(false), (await GitAsync(path, ct, "rev-parse", "HEAD").ConfigureAwait(false)).Trim());

    static async Task<string> CurrentRefAsync(string path, CancellationToken ct)
    {
        var (exit, output, _) = await RunAsync(path, ct, null, "symbolic-ref", "-q", "HEAD").ConfigureAwait(false);
        return exit == 0 ? Text(output).Trim() : "HEAD";
    }

    static async Task<string> DestinationCommitAsync(TaskWorktreeBinding binding, CancellationToken ct)
        => (await GitAsync(binding.DestinationPath, ct, "rev-parse", binding.DestinationRef == "HEAD" ? "HEAD" : binding.DestinationRef + "^{commit}").ConfigureAwait(false)).Trim();

    static TaskWorktreeBinding Bind(TaskWorktreeChoices choices, AgentWorktree worktree, TaskWorktreeOwnership ownership)
        => new(worktree, choices.CommonGitDirectory, ownership) { DestinationPath = choices.Destination.Path, DestinationRef = choices.Destination.Ref };

    /// <summary>The folder in <paramref name="checkout"/> that matches the project's place in its destination checkout.</summary>
    static string Within(TaskWorktreeChoices choices, string checkout)
    {
        var relative = Path.GetRelativePath(choices.Destination.Path, choices.ProjectPath);
        return relative == "." ? checkout : Path.GetFullPath(relative, checkout);
    }

    static bool SamePath(string left, string right)
        => string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

using SydeTor.Coding.Agents;

namespace SydeTor.Coding.TaskControl;

/// <summary>The checks a task operation passes before it may touch the task's checkout.</summary>
public static class TaskOperationGates
{
    /// <summary>Why nothing may run while the checkout is blocked.</summary>
    public const string ReadyMessage = "This task's checkout needs review before anything runs in it. Reopen the task.";

    /// <summary>Why work waits for a Git-ready checkout.</summary>
    public const string GitReadyMessage = "This task's checkout needs a Git repository with at least one commit before work runs in it.";

    /// <summary>Throws unless <paramref name="phase"/> lets work run.</summary>
    public static void RequireGitReadyForWork(TaskAuthorityPhase phase)
    {
        if (phase == TaskAuthorityPhase.Blocked)
            throw new InvalidOperationException(ReadyMessage);
        if (phase != TaskAuthorityPhase.Ready)
            throw new InvalidOperationException(GitReadyMessage);
    }

    /// <summary>
    /// The phase of the checkout at <paramref name="root"/>: blocked when <paramref name="blocked"/>, else ready when
    /// Git resolves a commit there.
    /// </summary>
    public static async Task<TaskAuthorityPhase> ReadPhaseAsync(string root, bool blocked, CancellationToken ct)
    {
        if (blocked)
            return TaskAuthorityPhase.Blocked;
        if (!Directory.Exists(root))
            return TaskAuthorityPhase.Blocked;
        var (exit, _, _) = await TaskWorktrees.RunAsync(root, ct, null, "rev-parse", "--verify", "--quiet", "HEAD^{commit}")
            .ConfigureAwait(false);
        return exit == 0 ? TaskAuthorityPhase.Ready : TaskAuthorityPhase.Unready;
    }
}

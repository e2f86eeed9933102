namespace SydeTor.Coding.Agents;

/// <summary>
/// The checkout a task is bound to: the worktree and the repository's shared git folder, who owns it, and
/// the identities checked when it was chosen. Bindings compare by value, so any change to a task's checkout
/// shows as a different binding.
/// </summary>
public sealed record TaskWorktreeBinding(AgentWorktree Worktree, string CommonGitDirectory, TaskWorktreeOwnership Ownership)
{
    /// <summary>The process copying current changes into the worktree, while it does.</summary>
    public TaskWorktreeSnapshotOwner? SnapshotOwner { get; init; }

    /// <summary>Identity of the project, destination and git folder checked at creation.</summary>
    public string? CheckedSourceIdentity { get; init; }

    /// <summary>The project folder checked at creation.</summary>
    public string? CheckedProjectPath { get; init; }

    /// <summary>Identity of the shared git folder once the task was published.</summary>
    public string? CheckedCommonIdentity { get; init; }

    /// <summary>Identity of the worktree and its working folder once the task was published.</summary>
    public string? CheckedWorkingIdentity { get; init; }

    /// <summary>The checkout the task's work is integrated into.</summary>
    public required string DestinationPath { get; init; }

    /// <summary>The ref checked out in <see cref="DestinationPath"/> when the task was made (<c>HEAD</c> when detached).</summary>
    public required string DestinationRef { get; init; }
}

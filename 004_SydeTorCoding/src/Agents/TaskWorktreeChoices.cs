namespace SydeTor.Coding.Agents;

/// <summary>
/// Where a new task can work, read from a project's git checkout: the project folder, the checkout that
/// holds it (the destination task work is integrated into), the repository's shared git folder, its local
/// branches and the other linked checkouts a task could borrow.
/// </summary>
public sealed record TaskWorktreeChoices(
    string ProjectPath,
    TaskCheckout Destination,
    string CommonGitDirectory,
    IReadOnlyList<TaskBranch> Branches,
    IReadOnlyList<TaskCheckout> Borrowable)
{
    /// <summary>Messages about interrupted task worktrees that were kept rather than discarded.</summary>
    public IReadOnlyList<string> RetainedWorktrees { get; init; } = [];
}

using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Ide;

/// <summary>
/// Where a new task will work: an existing checkout it borrows, a new worktree started from a branch at a
/// commit, or (neither) the project's own checkout.
/// </summary>
public sealed record IdeTaskEnvironment(string? ExistingCheckout, TaskBranch? NewBranch)
{
    /// <summary>The environment to prepare for a task from <paramref name="existingCheckout"/> or <paramref name="newBranch"/>.</summary>
    public static IdeTaskEnvironment Prepare(string? existingCheckout, TaskBranch? newBranch) => new(existingCheckout, newBranch);
}

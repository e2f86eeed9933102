using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

/// <summary>
/// A repeatable checked task creation: the fingerprint of the request, the selection it was made from, and
/// the step that prepares its worktree plan (given the binding an interrupted attempt left, if any).
/// </summary>
internal sealed class CheckedTaskPublication(string fingerprint, TaskCreationSelection selection, Func<TaskWorktreeBinding?, Task<CheckedTaskPlan>> prepare)
{
    /// <summary>Ties the request to its root, profile and selection.</summary>
    public string Fingerprint { get; } = fingerprint;

    /// <summary>The choice the task is created from.</summary>
    public TaskCreationSelection Selection { get; } = selection;

    /// <summary>Checks the choice again and plans the worktree; <paramref name="pending"/> is an interrupted attempt's binding.</summary>
    public Task<CheckedTaskPlan> Prepare(TaskWorktreeBinding? pending) => prepare(pending);

    /// <summary>Refuses when the operation id was saved for a request with another fingerprint.</summary>
    public void CheckFingerprint(string? saved)
    {
        if (!string.Equals(saved, Fingerprint, StringComparison.Ordinal))
            throw new TaskCreationException("conflict", "This operation ID was already used for another task creation request.");
    }
}

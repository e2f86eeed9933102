using SydeTor.Coding.Agents;

namespace MileVan.Hosting;

/// <summary>A task worktree binding with the steps that create and verify it.</summary>
internal sealed record CheckedTaskPlan(
    TaskWorktreeBinding Binding,
    Func<Task> Materialize,
    Func<Task> Verify);

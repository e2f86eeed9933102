using MileVan.Hosting;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan;

/// <summary>
/// The one JSON line <see cref="TaskCreationCommand"/> prints: the project's checked choices as they stand
/// (<paramref name="ExecutionState"/>), and, by path, an inspected checkout with the branches and checkouts it was
/// checked among, a created task with the arguments that serve it, or the recovery of a refused preparation.
/// It stands apart from the service's <see cref="SydeTor.Coding.Ide.TaskCreationPreview"/>, which it carries.
/// </summary>
internal sealed record TaskCreationPreview(
    SydeTor.Coding.Ide.TaskCreationPreview? ExecutionState,
    IReadOnlyList<TaskBranch>? Branches = null,
    TaskCreationCheckoutInventory? Checkouts = null,
    TaskCreationInspection? Inspection = null,
    IdeCompanionTask? Task = null,
    IReadOnlyList<string>? Cli = null,
    string? PreparationRecovery = null)
{
    /// <summary>The conversation the task is (or will be) saved under.</summary>
    public Guid? ConversationId { get; init; }
}

/// <summary>How the command's report is made from a companion's tasks.</summary>
internal static class TaskCreationPreviews
{
    /// <summary>The checked choices of <paramref name="workspace"/> prepared for a task of <paramref name="conversationId"/>.</summary>
    public static async Task<TaskCreationPreview> PrepareTaskCreationAsync(this IdeCompanionTasks tasks, string workspace, Guid conversationId, CancellationToken ct) =>
        new(await tasks.Service.PreviewCreationAsync(workspace, ct).ConfigureAwait(false)) { ConversationId = conversationId };

    /// <summary>The report of a created task: its id, binding and checkout, and the arguments that serve it (--serve).</summary>
    public static TaskCreationPreview ToTaskCreationPreview(this IdeCompanionTask task) =>
        new(null, Task: task, Cli: ["--serve", "--repo", task.WorkingRoot, "--task", task.Id]);
}

using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

/// <summary>
/// Creates tasks for an editor companion: the project's checked destination, saved under the companion's
/// operation id (a repeated id returns the task it made), then opened by <paramref name="open"/>.
/// </summary>
public sealed class IdeTaskCreation(WorkspaceSessionCatalog sessions, MileVanDataPaths paths, IdeCompanionTasks tasks,
    Func<IdeCompanionTask, CancellationToken, Task> open)
{
    /// <summary>Creates (or finds again) the task of <paramref name="operationId"/> in <paramref name="workspace"/> and opens it.</summary>
    public async Task<IdeCompanionTask> CreateAsync(string workspace, Guid operationId, CancellationToken ct)
    {
        var service = new TaskWorkspaceService(sessions, paths);
        var preview = await service.PreviewCreationAsync(workspace, ct).ConfigureAwait(false);
        var session = await service.CreateWithProfileDefaultsAsync(workspace, operationId,
            new TaskCreationSelection(preview.SourceId, preview.Destination, null, null), ct).ConfigureAwait(false);
        var root = session.TaskWorktree?.Worktree.WorkingRoot ?? session.WorkingRoot ?? session.RepositoryRoot;
        var task = await tasks.FindAsync(root, session.Id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The created task's checkout is no longer valid.");
        await open(task, ct).ConfigureAwait(false);
        return task;
    }
}

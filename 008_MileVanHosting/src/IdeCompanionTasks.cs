using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

/// <summary>
/// The saved tasks of this profile as an editor companion sees them: a task is found by its id and the
/// checkout the editor has open, and is named under the profile's identity.
/// </summary>
public sealed class IdeCompanionTasks(WorkspaceSessionCatalog sessions, MileVanDataPaths paths, Func<string, ConversationRunner?> runners)
{
    private TaskWorkspaceService? _service;

    /// <summary>The tasks that <paramref name="service"/> creates, with the live runners of <paramref name="sessions"/>' host.</summary>
    public IdeCompanionTasks(WorkspaceSessionCatalog sessions, TaskWorkspaceService service)
        : this(service.Sessions, service.Paths, taskId => sessions.Host?.Runner(taskId)) => _service = service;

    /// <summary>The service that checks and creates the tasks.</summary>
    public TaskWorkspaceService Service => _service ??= new(sessions, paths);

    /// <summary>The identity of the profile folder the tasks belong to.</summary>
    public string ProfileId { get; } = TaskCreationIdentity.Capture(paths.RootDirectory);

    /// <summary>The live runner of a task, when a window has one open.</summary>
    public ConversationRunner? Runner(string taskId) => runners(taskId);

    /// <summary>
    /// The task <paramref name="conversationId"/> when it works in <paramref name="checkout"/> (compared by
    /// physical path) and its task checkout is still valid; otherwise null.
    /// </summary>
    public async Task<IdeCompanionTask?> FindAsync(string checkout, string conversationId, CancellationToken ct)
    {
        var session = await sessions.ObserveAsync(conversationId, ct).ConfigureAwait(false);
        if (session is null) return null;
        var root = session.HostWorkspaceRoot;
        if (PhysicalPathIdentity.Resolve(root) != PhysicalPathIdentity.Resolve(checkout)) return null;
        if (session.TaskWorktree is { } binding) await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false);
        var identity = JsonSerializer.SerializeToUtf8Bytes(new { session.Id, session.CreatedUtc, session.RepositoryRoot, session.WorkingRoot, session.TaskWorktree });
        return new IdeCompanionTask(session.Id, root, Convert.ToHexString(SHA256.HashData(identity)));
    }

    /// <summary>The checked checkouts of <paramref name="workspace"/> that stand on <paramref name="branch"/> at its commit.</summary>
    public async Task<IReadOnlyList<TaskCreationCheckout>> ListTaskCreationCheckoutsAsync(string workspace, TaskBranch branch, CancellationToken ct) =>
        [.. (await Service.PreviewCreationAsync(workspace, ct).ConfigureAwait(false)).Checkouts
            .Where(item => item.Ref == branch.Ref && string.Equals(item.Commit, branch.Commit, StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// Creates (or, for a repeated conversation id, finds again) the task <paramref name="request"/> asks for in
    /// <paramref name="workspace"/>, on the checked choice its environment names, with the profile's default lane.
    /// A choice that the project's checked choices no longer hold is refused as <c>staleChoice</c>.
    /// </summary>
    public async Task<IdeCompanionTask> CreateTaskAsync(string workspace, IdeTaskCreationRequest request, CancellationToken ct)
    {
        var preview = await Service.PreviewCreationAsync(workspace, ct).ConfigureAwait(false);
        var stale = new TaskCreationException("staleChoice", "That starting point is not among the project's checked choices. Refresh the preview.");
        var branch = request.Environment.NewBranch is { } wanted
            ? preview.Branches.FirstOrDefault(item => item.Ref == wanted.Ref && string.Equals(item.Commit, wanted.Commit, StringComparison.OrdinalIgnoreCase)) ?? throw stale
            : null;
        var checkout = request.Environment.ExistingCheckout is { } path
            ? preview.Checkouts.FirstOrDefault(item => PhysicalPathIdentity.Resolve(item.Path) == PhysicalPathIdentity.Resolve(path)) ?? throw stale
            : null;
        var session = await Service.CreateWithProfileDefaultsAsync(workspace, request.ConversationId,
            new TaskCreationSelection(preview.SourceId, preview.Destination, branch, checkout), ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(request.Title)) await sessions.RenameAsync(session.Id, request.Title, ct).ConfigureAwait(false);
        return await FindAsync(session.HostWorkspaceRoot, session.Id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The created task's checkout is no longer valid.");
    }
}

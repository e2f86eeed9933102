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
        var root = session.TaskWorktree?.Worktree.WorkingRoot ?? session.WorkingRoot ?? session.RepositoryRoot;
        if (PhysicalPathIdentity.Resolve(root) != PhysicalPathIdentity.Resolve(checkout)) return null;
        if (session.TaskWorktree is { } binding) await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false);
        var identity = JsonSerializer.SerializeToUtf8Bytes(new { session.Id, session.CreatedUtc, session.RepositoryRoot, session.WorkingRoot, session.TaskWorktree });
        return new IdeCompanionTask(session.Id, root, Convert.ToHexString(SHA256.HashData(identity)));
    }
}

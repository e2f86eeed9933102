using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Coding.Agents;

namespace MileVan.Ui;

public sealed partial class TurnRunner
{
    /// <summary>
    /// Makes <paramref name="id"/> the task that turns, hooks and undo work in: its owner is taken
    /// and its workspace resolved from its saved session, else from <paramref name="projectRootProof"/>
    /// or the runner's repository. Selecting the task already selected changes nothing. Before another
    /// task replaces the current one, <paramref name="beforeDifferentSelection"/> runs under the current
    /// task's binding; the current owner is released after it.
    /// </summary>
    /// <param name="requireSaved">Refuse a task that has no saved session.</param>
    /// <param name="expected">The session the caller chose; a task whose saved identity differs is refused.</param>
    /// <param name="projectRootProof">The project the caller works in; a saved task of another project is refused.</param>
    public async Task SelectTaskAsync(
        string id,
        CancellationToken ct = default,
        Func<Task>? beforeDifferentSelection = null,
        bool requireSaved = true,
        WorkspaceSessionInfo? expected = null,
        string? projectRootProof = null)
    {
        var current = _selectedTask;
        if (current?.Id == id) return;
        var session = Sessions is null ? null : await Sessions.GetAsync(id, ct).ConfigureAwait(false);
        var identity = SessionIdentity.From(session);
        if (expected is not null && identity != SessionIdentity.From(expected))
            throw new TaskWorktreeUnavailableException(
                "The task's recorded checkout changed or the task was deleted. Reopen it before continuing.");
        if (session is null && requireSaved && Sessions is not null)
            throw new TaskWorktreeUnavailableException("The task has no saved session.");
        if (session is not null && projectRootProof is not null && !SamePath(session.RepositoryRoot, projectRootProof))
            throw new TaskWorktreeUnavailableException("The task belongs to another project.");

        var owner = Services?.GetService<FileTaskOwnership>()?.Open(id, Services);
        try
        {
            var workspace = await ResolveWorkspaceAsync(id, identity, projectRootProof ?? RepositoryRoot, ct)
                .ConfigureAwait(false);
            if (current is not null && beforeDifferentSelection is not null)
                using (BindSelectedTask())
                    await beforeDifferentSelection().ConfigureAwait(false);
            Release(Interlocked.Exchange(ref _taskOwner, owner));
            _selectedTask = new SelectedTask(id, identity, workspace);
        }
        catch
        {
            owner?.Dispose();
            throw;
        }
    }
}

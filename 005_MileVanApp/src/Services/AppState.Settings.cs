/*
 * Deletes a session and, recursively, all of its child sessions. Task ownership is held for the
 * whole call. Any agent is cancelled and forgotten, runners are disposed, and shell tasks,
 * permissions, checkpoints, drafts, the stored record and the session directory are cleared in
 * turn. Warnings from children and from agent cleanup are collected, returned and joined into
 * LastError, and Changed is raised at the end.
 */
using MileVan.Hosting;
using MileVan.Hosting.Agents;

using SydeTor.Agent.Runtime;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>
    /// Deletes a session, including a live runtime, stored artifacts, shell tasks, and any checkpoint files.
    /// </summary>
    public async Task<IReadOnlyList<string>> DeleteSessionAsync(string sessionId, CancellationToken ct = default)
    {
        var ownership = new FileTaskOwnership(Paths);
        var runner = TryGetRunner(sessionId);
        // With no live runner, file-based ownership of this session is acquired and then bound as
        // the maintenance scope. Otherwise the runner's own maintenance scope is used. Either
        // scope is disposed when the method returns.
        using var owner = runner is null ? ownership.Acquire(sessionId) : null;
        using var maintenance = runner?.BeginTaskMaintenance() ?? ownership.Bind(owner);
        var warnings = new List<string>();
        var taskStore = await Sessions.GetAsync(sessionId, ct).ConfigureAwait(false);
        // The worktree is left on disk, and only a warning records it.
        if (taskStore?.TaskWorktree is { } worktree && Directory.Exists(worktree.Worktree.Path))
            warnings.Add($"Kept the worktree at {worktree.Worktree.Path}. It is available when starting a new worktree task.");

        var children = await Sessions.ListAsync(null, ct).ConfigureAwait(false);
        // Each child is deleted before its parent, so descendants at every depth go too, and their
        // warnings join this call's list.
        foreach (var child in children.Where(child => child.ParentSessionId == sessionId).ToList())
        {
            warnings.AddRange(await DeleteSessionAsync(child.Id, ct).ConfigureAwait(false));
        }

        var agent = Agents.Get(sessionId);
        if (agent is not null)
        {
            if (!agent.IsTerminal)
            {
                // An InvalidOperationException from cancelling is ignored, so a failed cancel does
                // not stop the deletion.
                try { await Agents.CancelAsync(null, sessionId, ct).ConfigureAwait(false); }
                catch (InvalidOperationException) { }
            }

            ConversationRunner? agentRunner;
            // The runner is removed under _gate but disposed outside the lock, because disposal is
            // awaited.
            lock (_gate)
            {
                _runners.Remove(sessionId, out agentRunner);
            }
            if (agentRunner is not null)
                await agentRunner.DisposeAsync().ConfigureAwait(false);

            // A worktree cleanup that reports it was not removed adds its message as a warning.
            var forgottenAgent = await Agents.ForgetWithCleanupAsync(sessionId, ct, true).ConfigureAwait(false);
            var agentWorktree = forgottenAgent.Cleanup;
            if (agentWorktree is not null && !agentWorktree.Removed)
                warnings.Add(agentWorktree.Message);
        }

        var scheduledRunner = ScheduledRuns.TryGetRunner(sessionId);
        if (scheduledRunner is not null)
            await scheduledRunner.DisposeAsync().ConfigureAwait(false);

        await EditorOwners.CloseAsync(sessionId).ConfigureAwait(false);
        ConversationRunner? liveRunner;
        // This second removal also covers sessions with no agent, where the earlier removal never
        // ran.
        lock (_gate)
        {
            _runners.Remove(sessionId, out liveRunner);
        }
        if (liveRunner is not null)
            await liveRunner.DisposeAsync().ConfigureAwait(false);
        // Shell tasks are purged here only when no runner was live at the start. The synchronous
        // purge runs through Task.Run.
        if (runner is null)
        {
            var registry = Workspace?.Services.GetService(typeof(BackgroundShellManager));
            if (registry is BackgroundShellManager shells)
                await Task.Run(() => shells.PurgeSession(sessionId), ct).ConfigureAwait(false);
        }

        (Workspace?.Services.GetService(typeof(IPermissionBroker)) as UiPermissionBroker)
            ?.ClearConversation(sessionId);

        var info = await Sessions.GetAsync(sessionId, ct).ConfigureAwait(false);
        if (info is not null && Workspace?.Services.GetService(typeof(TurnCheckpointService)) is TurnCheckpointService checkpoints)
        {
            // Checkpoint deletion failures are logged rather than thrown, but cancellation still
            // propagates.
            try { await Task.Run(() => checkpoints.DeleteConversation(info.Id), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DesktopHost.LogToFile($"Could not delete undo checkpoints of {sessionId}: {ex.Message}");
            }
        }
        ComposerDrafts.Store.RemoveConversation(sessionId);
        ClearWebChatDrafts(sessionId);
        await Sessions.DeleteAsync(sessionId, ct).ConfigureAwait(false);
        // The on-disk sessions folder for this id is removed recursively after the store entry has
        // been deleted.
        await Task.Run(() =>
        {
            var directory = Path.Combine(Paths.RootDirectory, "sessions", sessionId);
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }, ct).ConfigureAwait(false);

        if (warnings.Count > 0)
            LastError = string.Join(" ", warnings);
        Changed?.Invoke();
        return warnings;
    }
}

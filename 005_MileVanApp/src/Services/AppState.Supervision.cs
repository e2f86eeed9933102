/*
 * Part of the application state that shuts everything down, wires the goal supervisor to
 * conversation runners, and guards worktree task operations. StartSupervisor builds the
 * supervision store and runtime, and hands GoalSupervisor the ContinueSupervisedAsync callback.
 * That callback reuses an open runner, or else acquires a scheduled-run lease and keeps it in
 * _supervisedRunners under _gate until PruneSupervisedRunnersAsync or
 * DisposeSupervisedRunnersAsync releases it. Worktree changes are serialized through
 * _workspaceGate and refused while any work is active or queued. DisposeAsync sets _disposing
 * first, so supervised continuations stop being admitted before the services they depend on are
 * torn down.
 */
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Scheduling;
using MileVan.Hosting.Settings;
using MileVan.Hosting.Supervision;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Files;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Supervision;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.RemoteControl;
using SydeTor.Secrets;

namespace MileVan.App.Services;

/// <summary>Application-owned projection of the currently open workspace, repository selector, and background services.</summary>
public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, SydeTor.Coding.SelfImprovement.ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>
    /// Pairs a goal with the turn request that continues it. IsCurrent is evaluated only when
    /// CompleteAsync runs, so the answer reflects whether that turn is still current at start time,
    /// not at capture time.
    /// </summary>
    private sealed record RuntimeGoalHandoff(ContinualObjectiveSnapshot Goal, CodingTurnRequest Request, Guid Scope, Func<bool> IsCurrent)
    {
        /// <summary>Whether the continuation is still admitted when its turn starts: the captured turn is still current.</summary>
        public Task<bool> CompleteAsync(CancellationToken ct) =>
            ct.IsCancellationRequested ? Task.FromCanceled<bool>(ct) : Task.FromResult(IsCurrent());
    }

    /// <summary>
    /// Handles only the built-in "project-commands" action, matched case-insensitively. Returning
    /// null for any other handler name lets other built-in handlers be tried.
    /// </summary>
    private sealed class DesktopBuiltInActionHandler(AppState state) : ICodingActionBuiltInHandler
    {
        public async Task<CodingActionBuiltInResult?> TryExecuteAsync(CodingActionDefinition action, CodingActionRunRequest request, CancellationToken ct = default)
        {
            if (!string.Equals(action.BuiltInHandler, "project-commands", StringComparison.OrdinalIgnoreCase)) return null;
            // The callback is read once into a local, so a registration being disposed between the
            // check and the call cannot null it out mid-use.
            var open = state._openProjectCommandsCallback;
            if (open is null)
                return new CodingActionBuiltInResult(false, "Open a project session first.", null, "Open a session in a repository to use Build / Run / Test.");
            return await open(request.SessionId).ConfigureAwait(false)
                ? new CodingActionBuiltInResult(true, "Opened Build / Run / Test.", null, null)
                : new CodingActionBuiltInResult(false, "Build / Run / Test is not available in this session.", null, "Open a repository task to use Build / Run / Test.");
        }
    }

    /// <summary>
    /// Disposing clears the session's callback only while this registration still owns it: same
    /// session id and the very same delegate instance. A stale registration disposed after a newer
    /// session registered therefore leaves the newer one intact.
    /// </summary>
    private sealed class SessionActionHostRegistration(AppState state, string sessionId, Func<string, Task<bool>> callback) : IDisposable
    {
        public void Dispose()
        {
            if (state._activeSessionId == sessionId && ReferenceEquals(state._openProjectCommandsCallback, callback))
            {
                state._activeSessionId = null;
                state._openProjectCommandsCallback = null;
            }
        }
    }

    /// <summary>
    /// Maintenance pause and dispatch pause both read the same SelfImprovementPaused preference, so
    /// one toggle stops both.
    /// </summary>
    private bool SelfImprovementMaintenancePauseRequested() => Preferences.Current.SelfImprovementPaused;
    private bool SelfImprovementCapacityBusy() => HasActiveOrQueuedWork;
    private bool SelfImprovementDispatchPaused() => Preferences.Current.SelfImprovementPaused;
    private bool HasEditorOwners() => EditorOwners.HasOwners;
    private void RememberRepositoryRoot(AppPreferences p) => p.LastRepositoryRoot = Workspaces.Current.RepositoryRoot;

    public async ValueTask DisposeAsync()
    {
        // Set under the gate before anything else so ContinueSupervisedAsync starts returning
        // false and no new supervised leases are opened during teardown.
        lock (_gate) _disposing = true;
        EditorOwners.OwnerPublished -= OnEditorOwnerPublished;
        _goalHostLifetime?.BeginShutdown();
        if (_ollamaDownloads is not null)
        {
            _ollamaDownloads.AdmissionChanged -= NotifySetupChanged;
            await _ollamaDownloads.DisposeAsync().ConfigureAwait(false);
        }
        if (SupervisorRuntime is not null)
        {
            // The supervisor is told to exit as Stopped before it is disposed, so it records a
            // clean stop rather than being cut off.
            await SupervisorRuntime.ExitAsync(SupervisorExit.Stopped).ConfigureAwait(false);
            await SupervisorRuntime.DisposeAsync().ConfigureAwait(false);
        }
        _runtimeWork.ActivityChanged -= OnRuntimeWorkChanged;
        _learningLifetime.Cancel();
        // These background tasks are awaited only after the learning lifetime is cancelled, so
        // their work has been asked to end before the services they use are disposed.
        await _scheduledRecovery.ConfigureAwait(false);
        await _emailWatchTask.ConfigureAwait(false);
        await _settingsReloadTask.ConfigureAwait(false);
        await _goalMailboxStart.ConfigureAwait(false);
        await _goalMailboxServer.DisposeAsync().ConfigureAwait(false);
        Workspaces.Changed -= OnWorkspaceActivityChanged;
        Preferences.Changed -= OnPreferencesChanged;
        if (_activityShells is not null) _activityShells.Changed -= OnShellActivityChanged;
        _learningLifetime.Cancel();
        await _learningWorkspaceTask.ConfigureAwait(false);
        _learningLifetime.Dispose();
        Instance = null;
        _settingsActivation.ReloadRequested -= RequestSettingsReload;
        if (SelfImprovement is not null) await SelfImprovement.DisposeAsync().ConfigureAwait(false);
        await Schedules.DisposeAsync().ConfigureAwait(false);
        // Supervised leases come from ScheduledRuns, so they are released before ScheduledRuns
        // itself is disposed.
        await DisposeSupervisedRunnersAsync().ConfigureAwait(false);
        await EditorOwners.DisposeAsync().ConfigureAwait(false);
        await ScheduledRuns.DisposeAsync().ConfigureAwait(false);
        await CloseRunnersAsync().ConfigureAwait(false);
        await Workspaces.DisposeAsync().ConfigureAwait(false);
        await ComposerDrafts.DisposeAsync().ConfigureAwait(false);
        await Agents.DisposeAsync().ConfigureAwait(false);
        // Secret services are disposed last because runners and workspaces disposed above may
        // still read secrets while closing.
        if (_vaultBroker is not null) await _vaultBroker.DisposeAsync().ConfigureAwait(false);
        await _secretServices.DisposeAsync().ConfigureAwait(false);
        _desktopReads.Dispose();
    }

    public bool SupervisorSourceRepairBuild => false;
    public SupervisionStore? Supervision { get; private set; }
    public SupervisorRuntime? SupervisorRuntime { get; private set; }

    private void StartSupervisor(Task<bool> startupAcknowledgment, bool observeGoalsByDefault)
    {
        Supervision = new SupervisionStore(Paths);
        // Attention notifications go through the desktop platform, and each call is bounded by the
        // caller's cancellation token via WaitAsync.
        var attention = new SupervisorAttention(Supervision,
            (message, ct) => DesktopPlatform.NotifyAttentionAsync(message).WaitAsync(ct),
            ct => DesktopPlatform.ClearAttentionAsync().WaitAsync(ct));
        var supervisor = new GoalSupervisor(Supervision, Goals, ContinueSupervisedAsync,
            async ct => { try { await startupAcknowledgment.WaitAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { } },
            observeGoalsByDefault ? ReadLocalObservationBindingsAsync : null);
        SupervisorRuntime = new SupervisorRuntime(Supervision, DesktopPlatform.InvokeAsync,
            ct => SupervisionCheckpointAsync(supervisor, ct),
            () => !HasActiveOrQueuedWork && !Workspaces.IsRefreshing,
            ct => SupervisorRepairStartup.VerifyAsync(Paths, startupAcknowledgment, ct), attention.CheckAsync);
    }

    /// <summary>
    /// Reads at most the first 64 mailbox contacts. Goals that cannot be found or that carry a
    /// Mission are skipped, and each remaining goal becomes a binding with its policy intent.
    /// </summary>
    private async Task<IReadOnlyList<SupervisedGoal>> ReadLocalObservationBindingsAsync(CancellationToken ct)
    {
        var bindings = new List<SupervisedGoal>();
        foreach (var contact in (await GoalMailbox.ListAsync(ct).ConfigureAwait(false)).Take(64))
        {
            var goal = await Goals.GetAsync(contact.GoalId, ct).ConfigureAwait(false);
            if (goal is not null && goal.Mission is null)
                bindings.Add(new SupervisedGoal(goal.Id, goal.ConversationId,
                    SupervisionPolicy.Intent(goal)));
        }
        return bindings;
    }

    public async Task RefreshSupervisionAsync(CancellationToken ct = default)
    {
        // Requires StartSupervisor to have run; Supervision is null before that and this call
        // would throw.
        SupervisorState = await Supervision!.ReadAsync(ct).ConfigureAwait(false);
        Changed?.Invoke();
    }

    public async Task ConfigureSupervisionAsync(long generation, SupervisionMode mode,
        IReadOnlyList<Guid>? goalIds = null, string? handoffDigest = null, string? externalOwner = null,
        CancellationToken ct = default)
    {
        // A no-op until the supervisor runtime exists. A blank handoff digest is sent as null, and
        // an owner is passed only when the mode is ExternalCli.
        if (SupervisorRuntime is null) return;
        await ControlSupervisionAsync(mode, generation, goalIds,
            string.IsNullOrWhiteSpace(handoffDigest) ? null : handoffDigest,
            External(mode, externalOwner)?.Owner, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null unless the mode is ExternalCli and supervisor state has been read. Example:
    /// owner " ci " gives "ci"; a null owner with an empty stored ExternalOwner gives
    /// "external-cli". The lease carries the current state generation and expires 15 minutes from
    /// now.
    /// </summary>
    private ExternalSupervisionLease? External(SupervisionMode mode, string? owner)
    {
        var state = SupervisorState;
        if (mode != SupervisionMode.ExternalCli || state is null) return null;
        var ownerId = string.IsNullOrWhiteSpace(owner)
            ? (string.IsNullOrWhiteSpace(state.ExternalOwner) ? "external-cli" : state.ExternalOwner)
            : owner.Trim();
        return new ExternalSupervisionLease(ownerId, state.Generation, DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(15)));
    }

    private async Task<bool> ContinueSupervisedAsync(SupervisedGoal binding,
        long generation, CancellationToken ct)
    {
        if (_disposing) return false;
        // An open runner is reused directly; it answers false without trying when its goal is
        // already running.
        if (TryGetRunner(binding.ConversationId) is { } runner)
            return !runner.IsGoalRunning &&
                await runner.TryContinueUnderSupervisionAsync(binding, generation, ct).ConfigureAwait(false);
        var session = await Sessions.GetAsync(binding.ConversationId, ct).ConfigureAwait(false);
        if (session is null) return false;
        lock (_gate)
        {
            // Caps supervised runners at 64. Reaching the cap throws rather than returning false,
            // so the supervisor sees a failure instead of a quiet decline.
            if (_supervisedRunners.Count >= 64)
                throw new InvalidOperationException(
                    "Waiting for existing supervised runners to finish before opening another workspace.");
        }
        var lease = await ScheduledRuns.AcquireAsync(session.RepositoryRoot, session.Id, ct)
            .ConfigureAwait(false);
        // The lease is recorded before continuing, so it is tracked for pruning or disposal even
        // if the continuation then declines or throws.
        lock (_gate) _supervisedRunners[binding.ConversationId] = lease;
        return !lease.Runner.IsGoalRunning &&
            await lease.Runner.TryContinueUnderSupervisionAsync(binding, generation, ct).ConfigureAwait(false);
    }

    private async Task PruneSupervisedRunnersAsync()
    {
        ScheduledRunnerLease[] idle;
        lock (_gate)
            idle = _supervisedRunners.Values.Where(l => !l.Runner.HasActiveOrQueuedWork).ToArray();
        if (idle.Length == 0) return;
        var admission = _runAdmission.TryQuiesce();
        // If run admission cannot be quiesced right now, nothing is released and the idle leases
        // wait for a later prune.
        if (admission is null) return;
        using (admission)
        {
            foreach (var lease in idle)
            {
                lock (_gate) _supervisedRunners.Remove(lease.Runner.ConversationId);
                await lease.ReleaseAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task DisposeSupervisedRunnersAsync()
    {
        ScheduledRunnerLease[] leases;
        // Copy and clear under the lock so a concurrent prune finds nothing to release twice;
        // releases then run outside the lock.
        lock (_gate) { leases = [.. _supervisedRunners.Values]; _supervisedRunners.Clear(); }
        foreach (var lease in leases) await lease.ReleaseAsync().ConfigureAwait(false);
    }

    internal ContextInspectorChoices<ComposerDraftKey>? ContextChoices { get; private set; }

    public Task<TaskWorktreeChoices> ReadTaskWorktreeChoicesAsync(CancellationToken ct = default)
    {
        // Throws synchronously when no project is open. Task.Run moves the choice reading off the
        // caller's thread.
        var root = HasProject ? RepositoryRoot! : throw new InvalidOperationException("Open a Git project to start a worktree task.");
        return Task.Run(() => _taskWorkspaces.ReadChoicesAsync(root, ct), ct);
    }

    public async Task<WorkspaceSessionInfo> NewWorktreeTaskAsync(TaskWorktreeChoices choices, TaskBranch branch, TaskCheckout checkout, CancellationToken ct = default, TaskWorktreeSnapshotSelection? snapshot = null)
    {
        await _workspaceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var _ = await _runtimeWork.EnterAsync(ct).ConfigureAwait(false);
            var root = RepositoryRoot;
            // The repository may have changed since the choices were read, so they are checked
            // against the current root before anything is created.
            if (root is null || !SameRepository(root, choices.ProjectPath)) throw new InvalidOperationException("The open project changed. Refresh the worktree choices.");
            var (kind, model, effort) = DefaultSessionModel();
            var session = await _taskWorkspaces.CreateAsync(choices, branch, checkout, kind, model, effort, ct, snapshot).ConfigureAwait(false);
            // Remembers the new session so it can be reopened later.
            Preferences.Update(p => p.LastSessionId = session.Id);
            return session;
        }
        finally { _workspaceGate.Release(); }
    }

    public Task<TaskWorktreeSnapshotPreview> PreviewTaskWorktreeSnapshotAsync(TaskWorktreeChoices choices, TaskBranch branch, CancellationToken ct = default)
    {
        var root = RepositoryRoot; if (root is null || !SameRepository(root, choices.ProjectPath)) throw new InvalidOperationException("The open project changed. Refresh the worktree choices.");
        return Task.Run(() => _taskWorkspaces.PreviewSnapshotAsync(choices, branch, ct), ct);
    }

    public Task<TaskWorktreeReview> ReviewTaskWorktreeAsync(string sessionId, TaskWorktreeBinding binding, CancellationToken ct = default)
        => Task.Run(() => _taskWorkspaces.ReviewAsync(sessionId, binding, ct), ct);
    public Task<string> ReadTaskWorkingRootAsync(string sessionId, TaskWorktreeBinding binding, CancellationToken ct = default)
        => Task.Run(() => _taskWorkspaces.ReadWorkingRootAsync(sessionId, binding, ct), ct);
    public Task IntegrateTaskWorktreeAsync(string sessionId, TaskWorktreeBinding binding, TaskWorktreeReview reviewed, CancellationToken ct = default)
        => RunIdleWorktreeActionAsync(sessionId, async () => { await _taskWorkspaces.IntegrateAsync(sessionId, binding, reviewed, ct).ConfigureAwait(false); return true; }, ct);
    public Task<AgentWorktreeCleanup> RemoveTaskWorktreeAsync(string sessionId, TaskWorktreeBinding binding, CancellationToken ct = default)
        => RunIdleWorktreeActionAsync(sessionId, () => _taskWorkspaces.RemoveAsync(sessionId, binding, ct), ct);
    private async Task<T> RunIdleWorktreeActionAsync<T>(string sessionId, Func<Task<T>> action, CancellationToken ct)
    {
        await _workspaceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The change is tied to the runtime work revision seen now. It is refused if it cannot
            // begin, if any work is active or queued, if a scheduled runner holds this session, or
            // if the commit fails because the revision moved meanwhile.
            using var work = _runtimeWork.TryBeginChange(_runtimeWork.Revision);
            if (work is null || HasActiveOrQueuedWork || ScheduledRuns.TryGetRunner(sessionId) is not null || !work.TryCommit())
                throw new InvalidOperationException("Wait for running and queued work to finish before changing this checkout.");
            return await action().ConfigureAwait(false);
        }
        finally { _workspaceGate.Release(); }
    }

    internal async Task ResetWorkspaceStateAfterDeleteAsync()
    {
        ReportUserActivity();
        // Pending goal handoffs belong to the deleted workspace, so they are dropped before the UI
        // is told a workspace is opening.
        lock (_gate) _runtimeGoalHandoffs.Clear();
        IsOpeningWorkspace = true;
        LastError = null;
        Changed?.Invoke();
        try
        {
            // The agent host is detached before runners and the workspace are closed.
            if (Workspace?.Services.GetService<MileVanAgentHost>() is { } host)
                Agents.DetachHost(host, true);
            await CloseRunnersAsync().ConfigureAwait(false);
            await Workspaces.CloseAsync().ConfigureAwait(false);
            ComposerDrafts.Store.Clear();
            ClearWebChatDrafts(null);
            // Clears the remembered repository and session so startup does not try to reopen the
            // deleted workspace.
            Preferences.Update(p => { p.LastRepositoryRoot = null; p.LastSessionId = null; });
        }
        finally
        {
            // Runs even when closing fails, so the UI never stays stuck in the opening state.
            IsOpeningWorkspace = false;
            Changed?.Invoke();
        }
    }

    private void NotifySettingsChanged()
    {
        // Listeners are notified before pending settings are applied.
        Changed?.Invoke();
        ApplyPendingSettings();
    }
}

using System.Security.Cryptography;
using MileVan.Hosting.Agents;
using System.Collections.Concurrent;
using SydeTor.Services;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Continual;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Files;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Review;
using SydeTor.Coding.Sessions;
using SydeTor.Abstractions.Budgets;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.LlmRouting.Configuration;
using MileVan.Hosting;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Supervision;
using MileVan.Hosting.Memory;
using SydeTor.Secrets;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Observability;

namespace MileVan.App.Services;

/// <summary>
/// Native-shell state: the active workspace root (empty until one is set), the session catalog, and a
/// cache of per-session <see cref="ConversationRunner"/>s. Constructed once at app startup.
/// </summary>
public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    bool AutomaticGoalRepairEnabled()
    {
        var options = SelfImprovementOptions();
        // Automatic repair needs the feature enabled, auto-apply on, and self-improvement not
        // paused.
        return options.Enabled && options.AutoApplyGoalRepairs && !Preferences.Current.SelfImprovementPaused;
    }

    /// <summary>Why the platform must not be replaced now, or none; this catches the window where
    /// work has started but isn't tied to a reserved session, shell, or schedule slot.</summary>
    public IReadOnlyList<string> BusyReasons()
    {
        var reasons = new List<string>();
        if (Debugger.IsAttached && !SelfImprovementOptions().AllowUnderDebugger)
            reasons.Add("A debugger is attached.");
        if (IsOpeningWorkspace)
            reasons.Add("A repository is being opened.");
        var cycleSession = SelfImprovement?.ActiveSessionId;
        var sessions = 0;
        lock (_gate)
            sessions = _runners.Values.Count(r => r.IsRunning || r.QueuedMessages.Count > 0 && !r.QueuePaused);
        // Background runners for the active self-improvement session are excluded, so that
        // conversation is not reported as a working session.
        sessions += ScheduledRuns.BackgroundRunners.Count(r => r.ConversationId != cycleSession && r.IsRunning);
        if (sessions > 0)
            reasons.Add(sessions == 1 ? "A session is working." : $"{sessions} sessions are working.");
        var agents = Agents.RunningCount;
        if (agents > 0)
            reasons.Add(agents == 1 ? "An agent is working." : $"{agents} agents are working.");
        var shells = Workspace?.Services.GetService<BackgroundShellManager>()?.RunningCount ?? 0;
        if (shells > 0)
            reasons.Add(shells == 1 ? "A background shell is running." : $"{shells} background shells are running.");
        var schedules = Schedules.ActiveRunCount;
        if (schedules > 0)
            reasons.Add(schedules == 1 ? "A scheduled run is going." : $"{schedules} scheduled runs are going.");
        return reasons;
    }

    /// <summary>Clears a previous save/send/load failure before retrying a safe action.</summary>

    public void ClearError()
    {
        LastError = null;
        Changed?.Invoke();
    }

    /// <summary>Shows <paramref name="message"/> in the app's toast (the one <see cref="LastError"/> feeds) until dismissed; an error is also logged.</summary>
    public void SetMessage(string message, bool error)
    {
        if (error) DesktopHost.LogToFile(message);
        LastError = message;
        Changed?.Invoke();
    }

    bool ICodingGoalRuntimeHandoff.TryYield(CodingTurnRequest request, ContinualObjectiveSnapshot goal)
    {
        // Parented goals (plan children), restarted missions, or conversations with shells or
        // agents tied to their context must wait for an ordinary owner rather than borrowing one.
        // Keep admission and settings activation under one gate so a handoff cannot close after
        // the setup/workspace guards pass but before the retained capture is registered.
        lock (_gate)
        {
            Func<bool>? capture;
            WorkspaceHost? handoffWorkspace;
            // The order of these checks matters. handoffWorkspace is assigned only once the
            // earlier checks pass, and CaptureRuntimeHandoff runs last, so a capture is taken only
            // when every other admission check has passed. A handoff is admitted only while a
            // settings reload is pending.
            if (_disposing
                || !_settingsReload.IsPending
                || (handoffWorkspace = Workspace) is null
                || goal.Mission is not null
                || goal.PausedByParentId is not null
                || goal.ExternalDependency is not null
                || goal.TargetClarification is not null
                || goal.ConstraintConflict is not null
                || goal.IntegrationConflict is not null
                || Agents.RunningCount > 0
                || Schedules.ActiveRunCount > 0
                || ScheduledRuns.TryGetRunner(request.ConversationId) is not null
                || !_runners.TryGetValue(request.ConversationId, out var runner)
                || (capture = runner.CaptureRuntimeHandoff(goal.Id)) is null)
            {
                return false;
            }

            // Only one handoff is kept per conversation; a later yield overwrites the earlier one.
            _runtimeGoalHandoffs[request.ConversationId] = new RuntimeGoalHandoff(
                goal,
                request,
                handoffWorkspace.RuntimeReloadScope,
                capture);
            return true;
        }
    }

    async Task ContinueRuntimeGoalsAsync()
    {
        // Serialize against settings work and resolvers that might otherwise stop this owner
        // after a handoff has been captured and before its goal row can turn running.
        await _workspaceGate.WaitAsync(_learningLifetime.Token).ConfigureAwait(false);
        try
        {
            RuntimeGoalHandoff[] work;
            lock (_gate)
            {
                if (_disposing || _settingsReload.IsPending)
                    return;
                // The snapshot lets the loop await without holding _gate while the dictionary
                // changes.
                work = _runtimeGoalHandoffs.Values.ToArray();
            }
            foreach (var handoff in work)
            {
                // Checked again on each pass, because earlier awaits let a reload request or
                // disposal arrive.
                if (_disposing || _settingsReload.IsPending)
                    return;
                // A capture that is no longer current, or one taken under a different (or no)
                // workspace scope, is discarded rather than continued.
                if (!handoff.IsCurrent() || Workspace?.RuntimeReloadScope != handoff.Scope)
                {
                    lock (_gate)
                    {
                        // ReferenceEquals keeps a newer handoff for the same conversation that was
                        // registered during the awaits.
                        if (ReferenceEquals(_runtimeGoalHandoffs.GetValueOrDefault(handoff.Request.ConversationId), handoff))
                            _runtimeGoalHandoffs.Remove(handoff.Request.ConversationId);
                    }
                    continue;
                }
                var runner = await OpenRunnerAsync(
                    handoff.Request.ConversationId,
                    _learningLifetime.Token).ConfigureAwait(false);
                // A missing runner leaves the handoff registered for a later pass.
                if (runner is null)
                    continue;
                // A reload requested while the runner was opening stops the pass; the remaining
                // handoffs stay registered.
                if (_settingsReload.IsPending)
                    return;
                await runner.TryContinueHostOwnedGoalAsync(
                    handoff.Goal.Id,
                    handoff.Goal.Version,
                    ct => handoff.CompleteAsync(ct),
                    _learningLifetime.Token,
                    handoff.Request.Permissions?.Mode ?? CodingPermissionMode.Default,
                    handoff.Request.AllowHandOff,
                    handoff.Request.LaneName,
                    handoff.Request.ModelOverride).ConfigureAwait(false);
                // A continued handoff is done; drop it unless a newer one replaced it.
                lock (_gate)
                {
                    if (ReferenceEquals(_runtimeGoalHandoffs.GetValueOrDefault(
                            handoff.Request.ConversationId),
                        handoff))
                        _runtimeGoalHandoffs.Remove(handoff.Request.ConversationId);
                }
            }
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    public event Action? Changed;
    internal event Action? SetupChanged;
    /// <summary>
    /// Observers compare this tuple to detect a setup change. Any differing element counts as one.
    /// </summary>
    internal (long Revision, WorkspaceHost? Workspace, bool SettingsPending) SetupIdentity =>
        (Interlocked.Read(ref _setupRevision), Workspace, RuntimeSettingsReloadPending);

    void NotifySetupChanged()
    {
        // The revision is bumped before handlers run, so a handler reading SetupIdentity sees the
        // new revision.
        Interlocked.Increment(ref _setupRevision);
        SetupChanged?.Invoke();
    }

    void OnSettingsActivityChanged()
    {
        Changed?.Invoke();
        ApplyPendingSettings();
    }

    void OnEditorOwnerPublished()
    {
        // Events raised during disposal are not forwarded to UI listeners.
        if (!_disposing)
            Changed?.Invoke();
    }

    void OnRuntimeWorkChanged()
    {
        // The reload tracker learns of the activity change before the apply check reads it.
        _settingsReload.ActivityChanged();
        ApplyPendingSettings();
    }

    void RequestSettingsReload()
    {
        _settingsReload.Request();
        NotifySetupChanged();
        ApplyPendingSettings();
    }

    void ApplyPendingSettings()
    {
        // The exchange keeps at most one queued check. A second signal that arrives before the
        // queued task starts is absorbed into it.
        if (_disposing || !_settingsReload.IsPending || Interlocked.Exchange(ref _settingsCheckQueued, 1) == 1)
            return;
        _ = Task.Run(() =>
        {
            // The flag is reset before the check runs, so a signal that arrives during the check
            // queues a fresh one instead of being lost.
            Interlocked.Exchange(ref _settingsCheckQueued, 0);
            TryApplyPendingSettings();
        });
    }

    void TryApplyPendingSettings()
    {
        // Queue membership is part of the same observation: if a worker scan has started, the queued
        // signal moves to a newer full scan. After that scan, attachment and quiescence are classified
        // atomically so workspace changes and retries cannot strand durable work behind attachment.
        lock (_gate)
        {
            // Idleness and the reservation are decided under _gate in one step. Any active or
            // queued work leaves the reload pending until the next activity signal.
            if (_disposing || !_settingsReload.IsPending || HasActiveOrQueuedWork)
                return;
            Reservation? attempt;
            // A null reservation means no attempt can begin now, so nothing is scheduled.
            if ((attempt = _settingsReload.TryBegin()) is null)
                return;

            // The reopen runs outside _gate because OpenWorkspaceAsync awaits the workspace gate
            // and does filesystem work.
            _settingsReloadTask = Task.Run(async () =>
            {
                try
                {
                    // requireIdleForeground makes the reopen re-check foreground idleness under
                    // the workspace gate. With no workspace, the chat folder is reopened.
                    var started = await OpenWorkspaceAsync(
                        Workspace?.RepositoryRoot ?? Paths.ChatWorkspaceDirectory,
                        requireIdleForeground: true).ConfigureAwait(false);
                    // OpenWorkspaceAsync is expected to return the inverse of _disposing. A start
                    // during disposal, or a failed start when not disposing, both throw so the
                    // catch marks the attempt failed.
                    if (started == _disposing)
                        throw new InvalidOperationException(started
                            ? "Application environment became ready while settings were applying."
                            : "Chat workspace unexpectedly could not start.");
                    attempt.MarkApplied("Settings applied.");
                    Changed?.Invoke();
                }
                catch (Exception failure)
                {
                    attempt.MarkFailed(
                        "Could not apply settings: " + failure.Message);
                    await _settingsActivation.ReportFailureAsync(
                        "Settings could not apply - " + failure.Message,
                        failure.ToString());
                    Changed?.Invoke();
                }
            });
        }
    }

    public MileVanDataPaths Paths { get; }
    public FileCodingGoalStore Goals { get; }

    public IGoalMailbox GoalMailbox { get; }

    public ICodingGoalLedger GoalLedger { get; }

    public ICodingGoalProgressReader GoalProgressReader =>
        _goalProgressReader ??= new GoalProgressReader(
            Goals,
            GoalResults,
            GoalReports,
            GoalLedger,
            SelfImprovementBacklog,
            id => TryGetRunner(id)?.ObservedModelRoutes ?? Array.Empty<AgentModelRoute>());

    public IGoalResultLedger GoalResults { get; }
    public IGoalReportLedger GoalReports { get; }
    public string? GoalMailboxConnectionError { get; private set; }
    /// <summary>App-level settings shared by every project and chat (default lane/model, theme, mode).</summary>
    public AppPreferencesStore Preferences { get; }
    public WorkspaceSessionCatalog Sessions { get; }
    public ConversationHistorySource History { get; }
    public UserSettingsFile UserSettings { get; }
    public WorkspaceHostManager Workspaces { get; }
    public UiPermissionBroker PermissionBroker => _broker;
    /// <summary>Desktop-lifetime web composer drafts.</summary>
    public SessionComposerDraftHost ComposerDrafts { get; }

    /// <summary>What a chat's screen uses beside its runner: the recovery of the composer text a workspace change dropped.</summary>
    public ConversationScreenServices ConversationServices => new(new ComposerDraftRecovery(ComposerDrafts.Store));

    /// <summary>The services of a chat's screen (<see cref="ConversationServices"/>).</summary>
    public sealed record ConversationScreenServices(ComposerDraftRecovery DraftRecovery);

    void InitializeWebChatDrafts()
    {
        ContextChoices = new ContextInspectorChoices<ComposerDraftKey>(ComposerDrafts.Store.Contains);
    }

    void ClearWebChatDrafts(string? sessionId)
    {
        // A null id clears every reviewer entry; otherwise only that session's entry is removed.
        if (sessionId is null)
            Reviewers.Clear();
        else
            Reviewers.Remove(sessionId);
    }

    public WorkspaceHost? Workspace => Workspaces.Current;

    public ModelSelectionCatalog CreateModelSelectionCatalog() =>
        new(new MileVanHostOptions
        {
            RepositoryRoot = RepositoryRoot ?? Paths.RootDirectory,
            DataPaths = Paths,
            Configuration = MileVanHostComposer.BuildConfiguration(Paths),
            ConfigureServices = services =>
            {
                // The catalog's container gets the same reads, vault, key store and API key
                // provider instances as the app.
                services.AddSingleton(_desktopReads);
                services.AddSingleton<ISecretVault>(Vault);
                services.AddSingleton<IOsKeyStore>(KeyStore);
                services.AddSingleton<ILlmApiKeyProvider>(ApiKeys);
            }
        });

    /// <summary>The active project root, or null when no workspace activation has completed.</summary>
    public string? RepositoryRoot => Workspace?.RepositoryRoot;

    /// <summary>
    /// True when <see cref="RepositoryRoot"/> is a real project rather than the hidden chat folder.
    /// </summary>
    public bool HasProject => RepositoryRoot is { } root && !Paths.IsChatWorkspace(root);

    /// <summary>The project folder whose sessions are shown in the session list.</summary>
    public string? SessionListRoot => RepositoryRoot ?? Paths.ChatWorkspaceDirectory;

    /// <summary>Display name for a session's root: its folder name for a project, "No project" for chats.</summary>
    public string ProjectName(string? root) => Paths.IsChatWorkspace(root) || root is null
        ? "No project"
        : AppNavigation.FolderName(root);

    /// <summary>A message as the app-wide toast shows it: after the name of the open project it concerns, if any.</summary>
    public string Describe(string message) => HasProject ? $"{ProjectName(RepositoryRoot)}: {message}" : message;

    public bool IsOpeningWorkspace { get; private set; }
    public string? LastError { get; private set; }

    void OnPreferencesChanged()
    {
        NotifySetupChanged();
        Changed?.Invoke();
    }

    /// <summary>
    /// Opens <paramref name="repositoryRoot"/> as the current workspace, or closes to the empty state when
    /// it's null/empty/missing. Idempotent for the same root; replaces the open one otherwise.
    /// </summary>
    /// <param name="requireIdleForeground">Re-check under the workspace guard that no app-owned session,
    /// shell, or schedule is active, atomically. Schedule/cycle starts pass this so the workspace cannot
    /// change between their foreground busy check and the owned run (a switch or close would otherwise
    /// dispose the new workspace, its tools, and its session catalog/profile).</param>
    public async Task<bool> OpenWorkspaceAsync(string? repositoryRoot, CancellationToken ct = default, bool requireIdleForeground = false)
    {
        await _workspaceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // TryEnter may return null. A using on null is allowed, so the open proceeds without a
            // reservation unless requireIdleForeground is set.
            using var work = _runtimeWork.TryEnter();
            // With a work reservation, the settings checker can no longer overlap this path.
            // Keep settings closed during the whole open/close rather than releasing between the
            // guard and the change; transient post-apply reentrancy otherwise permits a lost switch.
            if (requireIdleForeground && (work is null || HasForegroundWork))
                throw new InvalidOperationException("Other work is active in the open folder. Pause it or wait for it to finish before opening this goal.");
            // Opening a host scans the filesystem and can build an MCP client; keep that off the caller.
            return await Task.Run(() => OpenWorkspaceCoreAsync(repositoryRoot, ct), ct).ConfigureAwait(false);
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    public bool RuntimeSettingsReloadPending => _settingsReload.IsPending;
    internal DeferredRuntimeChange.ChangeStatus RuntimeSettingsReloadStatus => _settingsReload.Status;
    public string? RuntimeSettingsReloadMessage => _settingsActivation.Message;
    public Task<bool> ReloadWorkspaceAsync(CancellationToken ct = default)
    {
        RequestSettingsReload();
        // The reload is only requested here, not awaited. true means the request was queued, not
        // that settings applied.
        return ct.IsCancellationRequested ? Task.FromCanceled<bool>(ct) : Task.FromResult(true);
    }

    public async Task UpdateProviderKeyAsync(string provider, string? key)
    {
        // A null key removes the stored key; either way the runtime reloads to pick up the change.
        if (key is null)
            await ApiKeys.ClearApiKeyAsync(provider).ConfigureAwait(false);
        else
            await ApiKeys.SetApiKeyAsync(provider, key).ConfigureAwait(false);
        RequestSettingsReload();
    }

    public async Task<WorkspaceSessionInfo> NewSessionAsync(CancellationToken ct = default)
    {
        // Serialize against workspace changes: re-reading Workspace/RepositoryRoot after the create
        // would otherwise attribute a new project's session to the already-opened folder.
        await _workspaceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var work = _runtimeWork.TryEnter();
            // With nothing open, start the hidden chat folder as the workspace.
            if (Workspace is null)
            {
                // The chat folder must exist before it can be opened as a workspace.
                await Task.Run(() => Directory.CreateDirectory(Paths.ChatWorkspaceDirectory), ct).ConfigureAwait(false);
                if (!await Task.Run(() => OpenWorkspaceCoreAsync(Paths.ChatWorkspaceDirectory, ct), ct).ConfigureAwait(false))
                    throw new InvalidOperationException(LastError ?? "Could not start the chat workspace.");
            }
            // Read while still holding the gate, so the session is attributed to the workspace
            // that was just opened or already current.
            var repositoryRoot = RepositoryRoot;
            var (lane, model, override_) = DefaultSessionModel();
            var session = await Sessions.CreateAsync(repositoryRoot, laneName: lane, model: model, ct: ct, userSelected: override_).ConfigureAwait(false);
            // Remember it as the last session.
            Preferences.Update(preferences => preferences.LastSessionId = session.Id);
            return session;
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>The default route for a new chat: the pinned one from preferences, else the project's.</summary>
    (string? Lane, string? Model, bool Explicit) DefaultSessionModel()
    {
        var preferences = Preferences.Current;
        var lane = preferences.DefaultLane ?? Workspace?.LaneOptions.DefaultLane;
        // A model is chosen only when a lane is pinned. A pinned lane with no pinned model takes
        // the matching workspace lane's model. With no pinned lane the result is (workspace
        // default lane, null, false).
        var model = preferences.DefaultLane is null
            ? null
            : preferences.DefaultModel ?? Workspace?.LaneOptions.Lanes.FirstOrDefault(l => l.Name == lane)?.Model;
        return (lane, model, preferences.DefaultLane is not null);
    }

    /// <summary>The lane a new chat starts on (<see cref="DefaultSessionModel"/>) with the model it runs; null when no such lane is configured.</summary>
    public CodingLane? GetActiveModel()
    {
        var (lane, model, _) = DefaultSessionModel();
        return Workspace?.Lanes.FirstOrDefault(l => l.Name == lane) is { } found
            ? found with { Model = model ?? found.Model }
            : null;
    }

    public async Task<WorkspaceSessionInfo> StartChatAsync(string request, CancellationToken ct = default)
    {
        // This rejects blank input before any session is created.
        if (string.IsNullOrWhiteSpace(request))
            throw new ArgumentException("Type what you would like changed.", nameof(request));
        var session = await NewSessionAsync(ct).ConfigureAwait(false);
        var runner = await GetRunnerAsync(session.Id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The chat could not open.");
        var preferences = Preferences.Current;
        // The model falls back from the session's selection to the preferred default.
        if (!runner.TrySend(
                request.Trim(),
                session.LaneName,
                preferences.Mode,
                preferences.HandOffOnRefusal,
                session.Selection?.Model ?? preferences.DefaultModel))
            throw new InvalidOperationException("The request was not sent. Open the chat and try again.");
        return session;
    }

    /// <summary>Read-only snapshot for the Setup checklist.</summary>
    public Task<SetupStatus> ReadSetupStatusAsync(CancellationToken ct = default) =>
        SetupStatus.ReadAsync(Paths, new UserSettingsFile(Paths), ApiKeys.HasConfiguredApiKeyAsync, ct: ct, preferences: Preferences.Current, live: RuntimeSettingsReloadPending ? null : Workspace?.Services.GetService<OllamaCodingLaneSource>());

    /// <summary>Opens (or reuses) the live runner for a session. Null when that session can't be found.</summary>
    public async Task<ConversationRunner?> GetRunnerAsync(string sessionId, CancellationToken ct = default)
    {
        // LastSessionId changes only when the session was found.
        var runner = await OpenRunnerAsync(sessionId, ct).ConfigureAwait(false);
        if (runner is not null)
            Preferences.Update(preferences => preferences.LastSessionId = sessionId);
        return runner;
    }

    /// <summary>
    /// Unlike the public GetRunnerAsync, this leaves LastSessionId unchanged.
    /// </summary>
    Task<ConversationRunner?> IConversationRunnerSource.GetRunnerAsync(string conversationId, CancellationToken ct) => OpenRunnerAsync(conversationId, ct);

    /// <summary>
    /// If ct is already cancelled, Task.Run returns a cancelled task without starting the open.
    /// </summary>
    Task<ConversationRunner?> OpenRunnerAsync(string sessionId, CancellationToken ct) => Task.Run(() => OpenRunnerCoreAsync(sessionId, ct), ct);

    /// <summary>Returns the runner only if one is already open (no loading, no cloud). Null otherwise.
    /// Use for per-event reads, which must never do file or cloud work.</summary>
    public ConversationRunner? TryGetRunner(string sessionId)
    {
        // Lookup order: an editor-owned runner, then a scheduled one, then the local cache.
        var editor = EditorOwners.Find(sessionId);
        if (editor is not null)
            return editor;
        var schedule = ScheduledRuns.TryGetRunner(sessionId);
        if (schedule is not null)
            return schedule;
        lock (_gate)
            return _runners.GetValueOrDefault(sessionId);
    }

    /// <summary>The plan proposals that open conversations wait to have approved.</summary>
    public PlanProposals PlanWorkflow => new(this);

    /// <summary>A plan proposal still awaiting approval: its conversation, and its id as the event a review of it is filed under.</summary>
    public sealed record PlanProposal(string ConversationId, string Event);

    /// <summary>Finds pending plan proposals among the open runners.</summary>
    public sealed class PlanProposals(AppState state)
    {
        /// <summary>The proposal <paramref name="proposalId"/> while an open runner still awaits its approval; null once approved, withdrawn or replaced.</summary>
        public PlanProposal? CurrentProposal(string proposalId)
        {
            ConversationRunner[] runners;
            lock (state._gate) runners = [.. state._runners.Values];
            return runners.FirstOrDefault(r => r.PendingProposalId == proposalId) is { } runner
                ? new PlanProposal(runner.ConversationId, proposalId)
                : null;
        }
    }

    /// <summary>The model panel of the open workspace, which compares models' answers; null without one.</summary>
    public ModelPanelReviewService? Pipeline => Workspace?.Services.GetService<ModelPanelReviewService>();

    /// <summary>The budget a run is charged to, with the app's active model where it names none; null when it has none.</summary>
    public TaskBudget? ResolveBudget(TaskBudget? budget) =>
        budget is { Model: null or "" } && GetActiveModel() is { } active ? budget with { Model = active.Model, IsActiveModel = true } : budget;

    /// <summary>
    /// Approves the plan proposal <paramref name="proposalId"/> of the conversation's open runner as the run
    /// <paramref name="run"/>, on its lane (else the session's, else the default) and <paramref name="model"/>, its work
    /// charged to <paramref name="budget"/>. A proposal that changed or a busy task is shown in the toast.
    /// </summary>
    public async Task StartPlanApprovalAsync(string proposalId, string conversationId, SessionIdentity run,
        string? model, TaskBudget? budget, string sessionId)
    {
        var session = await Sessions.ObserveAsync(sessionId).ConfigureAwait(false);
        var preferences = Preferences.Current;
        bool approved;
        // The turn that the approval starts takes the budget scope with it.
        using (TaskModelBudgetScope.Enter(budget is null ? null : Sessions, budget?.TaskId))
            approved = TryGetRunner(conversationId) is { } runner && await runner.ApprovePlanAsync(
                runner.ActiveLane ?? session?.LaneName ?? preferences.DefaultLane ?? "",
                MileVanPermissions.ForSession(preferences.Mode, session), preferences.HandOffOnRefusal,
                string.IsNullOrEmpty(model) ? null : model, proposalId, run.ToString()).ConfigureAwait(false);
        if (!approved)
            SetMessage("The plan changed or the task is busy. Review the current proposal before approving.", true);
    }

    /// <summary>
    /// Has the model panel <paramref name="pipeline"/> answer <paramref name="request"/> for the runner's conversation,
    /// the draft's text as its material, charged to <paramref name="budget"/>, and shows the outcome in the toast.
    /// True when the comparison ran.
    /// </summary>
    public async Task<bool> BeginModelComparisonAsync(ConversationRunner runner, string? material,
        ModelCompareStart request, ModelPanelReviewService? pipeline, TaskBudget? budget)
    {
        if (pipeline is null)
        {
            SetMessage("Comparing models is unavailable in this workspace.", true);
            return false;
        }
        var lanes = Workspace?.Lanes ?? [];
        // Each choice is resolved against the lanes as they are now, not as the dialog saw them.
        var models = request.Models.Select(p => ModelCompareChoices.ForRequest(p, lanes)).ToList();
        var judge = ModelCompareChoices.ForRequest(request.Judge, lanes);
        ModelPanelReviewResult result;
        try
        {
            using (TaskModelBudgetScope.Enter(budget is null ? null : Sessions, budget?.TaskId))
                result = await Task.Run(() => pipeline.ReviewAsync(new ModelPanelReviewRequest(
                    request.Question, material, null, runner.ConversationId, models, judge))).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SetMessage(Describe("The model comparison failed: " + error.Message), true);
            return false;
        }
        // The panel's summary opens with its verdict, then each model's answer.
        SetMessage(Describe(result.Summary), !result.Success);
        return result.Success;
    }

    /// <summary>True while any cached session is mid-turn — a project switch would drop its transcript.</summary>
    public bool AnyTurnRunning { get { lock (_gate) return _runners.Values.Any(r => r.IsRunning); } }

    /// <summary>Complete observation for settings activation and automation admission.</summary>
    public bool HasActiveOrQueuedWork =>
        HasForegroundWork
        || _runtimeWork.HasReservations
        || Schedules.ActiveRunCount > 0
        || ScheduledRuns.HasActiveOrQueuedWork
        || EditorOwners.HasActiveOrQueuedWork;

    bool HasForegroundWork
    {
        get
        {
            lock (_gate)
                if (_loading.Count > 0 || _runners.Values.Any(r => r.HasActiveOrQueuedWork))
                    return true;
            return IsOpeningWorkspace || Agents.RunningCount > 0 || (Workspace?.Services
                .GetService<BackgroundShellManager>()?.RunningCount ?? 0) > 0;
        }
    }

    void OnWorkspaceActivityChanged()
    {
        var currentWorkspace = Workspace;
        // Exchange stores the current workspace and returns the previous one, so setup is notified
        // only when the instance actually changed.
        if (!ReferenceEquals(Interlocked.Exchange(ref _lastSetupWorkspace, currentWorkspace), currentWorkspace))
            NotifySetupChanged();
        var shells = Workspace?.Services.GetService<BackgroundShellManager>();
        // Resubscribe only when the shell manager instance changes. The old one is unhooked so a
        // replaced workspace's shells stop raising activity.
        if (!ReferenceEquals(shells, _activityShells))
        {
            if (_activityShells is not null) _activityShells.Changed -= OnShellActivityChanged;
            _activityShells = shells;
            if (_activityShells is not null) _activityShells.Changed += OnShellActivityChanged;
        }
        Changed?.Invoke();
    }

    void OnShellActivityChanged(BackgroundShellChange change)
    {
        // Output updates are high-frequency telemetry; only other shell changes count as activity.
        if (change.Kind != BackgroundShellChangeKind.Output)
        {
            Changed?.Invoke();
            ApplyPendingSettings();
        }
    }

    async Task CloseRunnersAsync(Action<ConversationRunner>? retire = null)
    {
        List<ConversationRunner> old;
        lock (_gate)
        {
            // The snapshot and clear happen together under _gate, so a concurrent open cannot be
            // handed a runner being closed. Disposal happens outside the lock.
            old = _runners.Values.ToList();
            _runners.Clear();
        }
        foreach (var runner in old)
        {
            // retire replaces the synchronous Dispose. DisposeAsync is still awaited for every
            // runner afterwards.
            if (retire is null)
                runner.Dispose();
            else
                retire(runner);
        }
        foreach (var runner in old)
            await runner.DisposeAsync().ConfigureAwait(false);
    }
}

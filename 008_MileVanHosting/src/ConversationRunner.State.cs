/*
 * Holds the state and setup of a per-conversation runner, and wires it to the application's
 * services. The constructor resolves optional brokers, stores and admission gates, opens task
 * ownership, and subscribes to permission, question, plan and run-admission events, undoing those
 * subscriptions if any step throws. Most properties read their fields under _gate so callers see
 * one consistent snapshot; while a selection edit is active, the status and metric properties
 * report that edit instead of the job. LoadHistoryAsync is called once when the page opens: it
 * rebuilds the transcript, restores the saved queue and plan state, persists, marks the task
 * ready, and then tries to continue an installed repair.
 */
namespace MileVan.Hosting;

using System.IO;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Secrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Files;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;

/// <summary>
/// The per-conversation execution engine: a FIFO queue of turns run one at a time, with the
/// full transcript (including tool-call cards) kept in memory and change notifications for the UI.
/// </summary>
public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
#region Fields

    private long _clearContextThroughTurn = -1;
    private IReadOnlyList<ContextAttemptView> _contextAttempts = Array.Empty<ContextAttemptView>();
    /// <summary>
    /// A semaphore with a single slot, so only one holder at a time gets past it.
    /// </summary>
    private readonly SemaphoreSlim _journalGate = new(1, 1);
    private readonly List<TranscriptEntry> _entries = new();
    /// <summary>
    /// Compared by reference, so two entries with equal values are still tracked as separate live
    /// entries.
    /// </summary>
    private readonly HashSet<TranscriptEntry> _live = new(ReferenceEqualityComparer.Instance);
    private readonly object _journalChainGate = new();
    /// <summary>
    /// Starts as an already completed task, so the first piece of work chained onto it under
    /// _journalChainGate has nothing to wait for.
    /// </summary>
    private Task _journalTail = Task.CompletedTask;
    /// <summary>
    /// The lock that guards most of the mutable state read by the properties below.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ToolCallEntry> _openTools = new();
    private readonly List<QueuedTurn> _queue = new();
    private readonly List<ConversationUpdate> _scheduleUpdates = new();
    /// <summary>
    /// A saved job's state replaces this in LoadHistoryAsync, where a saved "Running" becomes
    /// "Interrupted".
    /// </summary>
    private string _jobState = "Idle";
    private IReadOnlyList<CodingAttachment> _jobAttachments = Array.Empty<CodingAttachment>();
    private readonly LiveFileActivityTracker _liveFiles = new();
    private readonly Dictionary<string, JsonObject> _openToolInputs = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _queueControlGate = new(1, 1);
    private ConversationPlan _plan = ConversationPlan.Empty;
    private IReadOnlyList<AgentModelRoute> _observedModelRoutes = Array.Empty<AgentModelRoute>();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of this task from running inline on whichever
    /// thread completes it.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IReadOnlyList<RouteSwitchReceipt> _savedRouteSwitches = Array.Empty<RouteSwitchReceipt>();

    public ConversationRunner(IServiceProvider services, string conversationId, bool allowInstalledRepair = true)
    {
        _allowInstalledRepair = allowInstalledRepair;
        _services = services;
        ConversationId = conversationId;
        // Captures the stop generation at construction time. The fence then reports true only
        // while the runner is not disposed and the generation still matches. For example, if the
        // generation was 0 here and later becomes 1, the fence returns false.
        var birthStopGeneration = _stopGeneration;
        RuntimeHandoffBirthControlFence = () =>
        {
            lock (_gate) return !_disposed && _stopGeneration == birthStopGeneration;
        };
        // The logger is required. Every other dependency is optional and stays null when it is not
        // registered, or when the registered implementation is not the concrete type named in the
        // as cast.
        _logger = services.GetRequiredService<ILogger<ConversationRunner>>();
        _broker = services.GetService<IPermissionBroker>() as UiPermissionBroker;
        _secrets = services.GetService<SecretIntake>();
        _jobs = services.GetService<FileConversationJobStore>();
        _journal = services.GetService<FileTranscriptJournal>();
        // Ownership is taken from the first source that provides it, in this order: a registered
        // FileTaskOwnership, then the job store, the journal, the file conversation store, and the
        // file session store.
        _ownership = services.GetService<FileTaskOwnership>()
                     ?? _jobs?.Ownership
                     ?? _journal?.Ownership
                     ?? (services.GetService<IConversationStore>() as FileConversationStore)?.Ownership
                     ?? (services.GetService<IAgentSessionStore>() as FileAgentSessionStore)?.Ownership;
        _questions = services.GetService<IUserQuestionBroker>() as UiUserQuestionBroker;
        _plans = services.GetService<IConversationPlanStore>();
        _runAdmission = services.GetService<ConversationRunAdmission>()
            ?? ConversationRunAdmission.Shared;
        _runtimeWork = services.GetService<RuntimeWorkAdmission>();
        _goals = services.GetService<SydeTor.Coding.Goals.ICodingGoalStore>();
        // There is a task owner only when some ownership source was found.
        _taskOwner = _ownership?.Open(conversationId, services);
        try {
            // The background shell manager is resolved only when a task owner exists.
            _ownedShells = _taskOwner == null ? null : services.GetService<SydeTor.Coding.Tools.BackgroundShell.BackgroundShellManager>();
            _hasSavedExecution = _ownership?.HasSavedExecution(conversationId) == true;
            if (_broker is not null)
                _brokerSubscription = _broker.Subscribe(OnPermissionRequested);
            if (_questions is not null)
                _questionSubscription = _questions.Subscribe(OnQuestionRequested);
            if (_plans is not null)
                _plans.Changed += OnPlanChanged;
            _runAdmission.Available += OnRunAdmissionAvailable;
        } catch {
            try {
                _runAdmission.Available -= OnRunAdmissionAvailable;
                _brokerSubscription?.Dispose();
                _questionSubscription?.Dispose();
                if (_plans is not null) _plans.Changed -= OnPlanChanged;
            } finally {
                _taskOwner?.Dispose();
            }
            throw;
        }
    }

    private SydeTor.Coding.RuntimeWorkAdmission? RuntimeWork => _runtimeWork;

    /// <summary>
    /// True when any run, undo, fork or clear is in progress, a queue mutation is pending, or turns
    /// are still queued.
    /// </summary>
    public bool HasActiveOrQueuedWork { get { lock (_gate) return _running || _undoing || _forking || _clearing || _queueMutations > 0 || _queue.Count > 0; } }
    /// <summary>
    /// Does nothing once disposed. Otherwise it starts the next queued turn first. The repair
    /// continuation is skipped while a task owner exists but history has not finished loading. When
    /// it does run, it runs on the thread pool without cancellation, and failures are logged as
    /// warnings rather than surfaced.
    /// </summary>
    private void OnRunAdmissionAvailable()
    {
        lock (_gate) if (_disposed) return;
        StartNextQueued();
        lock (_gate) if (_taskOwner != null && !_taskReady) return;
        _ = Task.Run(async () =>
        {
            try { await TryContinueAfterInstalledRepairAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception error) { _logger.LogWarning(error, "Could not continue installed repair for {Conversation}.", ConversationId); }
        });
    }

#endregion Fields

#region Plan mode

    public ConversationPlan Plan { get { lock (_gate) return _plan; } }
    public bool PlanMode { get { lock (_gate) return _planMode; } }
    public string? PendingProposalId { get { lock (_gate) return PlanAwaitingApproval ? _proposalId : null; } }
    /// <summary>
    /// Approval is pending only while plan mode is on, a proposal exists, nothing is running, and
    /// the proposal's recorded plan timestamp still equals the current plan's UpdatedUtc. A plan
    /// update with a different UpdatedUtc therefore withdraws the pending approval.
    /// </summary>
    public bool PlanAwaitingApproval { get { lock (_gate) return _planMode && _planProposed && !_running && _proposalPlanUpdatedUtc == _plan.UpdatedUtc; } }
    public bool CompactNextTurn { get { lock (_gate) return _compactNextTurn; } }

    /// <summary>
    /// Refused with false while a turn is running. Otherwise it sets the flag for the next turn,
    /// and Changed is raised outside the lock.
    /// </summary>
    public bool RequestCompaction()
    {
        lock (_gate)
        {
            if (_running) return false;
            _compactNextTurn = true;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Blocks the caller until the asynchronous save completes.
    /// </summary>
    public void SetPlanMode(bool enabled) => SetPlanModeAsync(enabled).GetAwaiter().GetResult();

    public Task SetPlanModeAsync(bool enabled) => SavePlanModeAsync(enabled, null);

    /// <summary>
    /// Takes no lock itself; ApprovePlanAsync calls it while holding _gate. Switching mode in
    /// either direction discards any proposal and bumps the revision.
    /// </summary>
    private void ChangePlanMode(bool enabled, Guid? command = null)
    {
        _planMode = enabled;
        _planProposed = false;
        _proposalId = _proposalText = null;
        _lastPlanCommand = command;
        _planRevision++;
    }

    /// <summary>
    /// Completes synchronously. It returns false when no approval is pending, when the caller's
    /// expected proposal id differs from the current one (a stale approval), or when TrySendCore
    /// refuses the turn. The implementation turn is queued before plan mode is left, so a refused
    /// send keeps the proposal available for approval. Reading PlanAwaitingApproval re-enters
    /// _gate, which C# locks allow.
    /// </summary>
    public Task<bool> ApprovePlanAsync(string laneName,
       CodingPermissionMode permissionMode = CodingPermissionMode.Autonomous, bool? allowHandOff = null,
       string? modelOverride = null, string? expectedProposalId = null, string? logicalRunId = null)
    {
        lock (_gate)
        {
            if (!PlanAwaitingApproval
                || expectedProposalId is not null && expectedProposalId != _proposalId
                || !TrySendCore("Plan approved. Implement the approved plan now, step by step, updating the task list as you go, and verify the result.",
                    laneName, permissionMode, allowHandOff, modelOverride, false, null, null, logicalRunId: logicalRunId))
                return Task.FromResult(false);
            ChangePlanMode(false);
            return Task.FromResult(true);
        }
    }

    private void OnPlanChanged(string conversationId, ConversationPlan plan)
    {
        // Plan stores may announce changes for any conversation, so only an exact ordinal id match
        // is applied.
        if (!string.Equals(conversationId, ConversationId, StringComparison.Ordinal)) return;
        lock (_gate) _plan = plan;
        Changed?.Invoke();
    }

#endregion Plan mode

#region Properties

    public string ConversationId { get; }
    /// <summary>
    /// Read without taking _gate, unlike the other status properties.
    /// </summary>
    public bool IsRunning => _running;

    /// <summary>The provider and model in use — the specialist's once it is consulted.</summary>
    public string? ActiveLane { get { lock (_gate) return _editActivity is { } edit ? edit.Selected?.Lane : _chatLane; } private set => _chatLane = value; }

    /// <inheritdoc cref="ActiveLane"/>
    public string? ActiveModel { get { lock (_gate) return _editActivity is { } edit ? edit.Selected?.Model : _chatModel; } private set => _chatModel = value; }
    public IReadOnlyList<AgentModelRoute> ObservedModelRoutes { get { lock (_gate) return _observedModelRoutes; } }

    /// <summary>The budget of the run in flight: this task's ledger, on the model it runs; null while idle.</summary>
    public TaskBudget? ActiveBudget => IsRunning ? new(ConversationId, ActiveModel) : null;

    #region General status

    /// <summary>Running, Interrupted, or Idle — exposed so remote clients show their own status dot.</summary>
    public string JobState { get { lock (_gate) return _editActivity == null ? _jobState : _turnCts?.IsCancellationRequested == true ? "Stopping" : "Editing selection"; } }
    /// <summary>
    /// During a selection edit, this reports the edit's start time instead of the job's.
    /// </summary>
    public DateTime? JobStartedUtc { get { lock (_gate) return _editActivity == null ? _jobStarted : _editActivity.Started; } }
    public bool QueuePaused { get { lock (_gate) return _queuePaused; } }

    /// <summary>True while the last run was interrupted and the operator has not responded —
    /// a remote client renders Resume/Discard buttons off this.</summary>
    public bool HasInterruptedWork { get { lock (_gate) return _editActivity == null && _jobState == "Interrupted" && _jobRequest != null; } }

    /// <summary>The saved job's state while it waits to be recovered (Interrupted); null when nothing does.</summary>
    public string? DurableConversation => HasInterruptedWork ? JobState : null;

    /// <summary>What the schedules' runs did in this conversation, oldest first.</summary>
    public IReadOnlyList<ConversationUpdate> ScheduleUpdates { get { lock (_gate) return [.. _scheduleUpdates]; } }

    #endregion General status

    #region Job metrics

    /// <summary>
    /// During an edit, elapsed time is computed live from the edit's start rather than taken from
    /// the saved job value.
    /// </summary>
    public TimeSpan Elapsed { get { lock (_gate) return _editActivity == null ? _elapsed : DateTime.UtcNow - _editActivity.Started; } }
    /// <summary>
    /// During an edit, the job's tool count, cost and acceptance are hidden (reported as 0 or
    /// null), while the token count comes from the edit.
    /// </summary>
    public int CompletedToolCalls { get { lock (_gate) return _editActivity == null ? _completedToolCalls : 0; } }
    public long? ReportedTokens { get { lock (_gate) return _editActivity == null ? _reportedTokens : _editActivity.ReportedTokens; } }
    public decimal? ReportedCostUsd { get { lock (_gate) return _editActivity == null ? _reportedCost : null; } }
    public CodingAcceptanceResult? Acceptance { get { lock (_gate) return _editActivity == null ? _acceptance : null; } }

    #endregion Job metrics

    #region Live status (phase + latest reasoning focus)

    /// <summary>Coarse phase: Thinking / Writing / Using a tool / Delegating.</summary>
    public string? Phase { get { lock (_gate) return _editActivity == null ? _phase : "Preparing a selection edit"; } }

    /// <summary>The model driving the current delegated phase, if any.</summary>
    public string? ActivePhaseModel { get { lock (_gate) return _editActivity == null ? _phaseModel : null; } }

    /// <summary>Rolling view of the latest reasoning summary.</summary>
    public string? LiveFocus { get { lock (_gate) return _editActivity == null ? _liveFocus : null; } }
    /// <summary>
    /// Takes the tracker's snapshot under the lock; an empty list is returned while an edit is
    /// active.
    /// </summary>
    public IReadOnlyList<LiveFileChange> LiveFiles { get { lock (_gate) return _editActivity == null ? _liveFiles.Snapshot() : Array.Empty<LiveFileChange>(); } }

    /// <summary>The model shown for the running job — switches to the delegated specialist's
    /// once it is consulted, so the header never lags a handoff.</summary>
    public string? LiveModelDisplay { get { lock (_gate) return _editActivity is { } edit ? edit.Selected?.Model : (_lastProviderReportedRoute is { Model.Length: > 0 } observed && (_jobStarted is null || _lastProviderReportedRoute.ObservedUtc >= _jobStarted) ? observed.Model : _chatModel); } }

    #endregion Live status (phase + latest reasoning focus)

#endregion Properties

#region Events

    /// <summary>
    /// Returns a copy, so callers can enumerate it while the runner keeps appending entries.
    /// </summary>
    public IReadOnlyList<TranscriptEntry> Entries { get { lock (_gate) return _entries.ToList(); } }
    public event Action? Changed;
    public event Action<TurnResult>? TurnFinished;

#endregion Events

#region Hook lifecycle

    /// <summary>Runs the SessionStart hooks, showing their warnings and queuing any context
    /// they return for the next model turn.</summary>
    public async Task RunSessionStartHooksAsync(string source, CancellationToken ct = default)
    {
        var result = await MileVanTurnHooks.SessionStartAsync(_services, ConversationId, source, ct).ConfigureAwait(false);
        // Set only after the hooks return; if SessionStartAsync throws, this flag stays unset and
        // no context is queued.
        lock (_gate) _hookSessionOpened = true;
        foreach (var warning in result.Warnings) AddNotice(NoticeKind.Info, warning);
        if (result.Context is null) return;
        // Joins successive contexts with a blank line. For example, "A" followed by "B" becomes
        // "A\n\nB".
        lock (_gate) _pendingSessionContext = _pendingSessionContext is null
            ? result.Context
            : _pendingSessionContext + "\n\n" + result.Context;
    }

    /// <summary>Takes and clears the queued SessionStart context.</summary>
    private string? TakePendingSessionContext()
    { lock (_gate) { var context = _pendingSessionContext; _pendingSessionContext = null; return context; } }

    /// <summary>
    /// Fire-and-forget: warnings become info notices, and any failure is logged only at debug
    /// level.
    /// </summary>
    private void RunHookInBackground(Func<Task<IReadOnlyList<string>>> run) => _ = Task.Run(async () =>
    {
        try { foreach (var warning in await run().ConfigureAwait(false)) AddNotice(NoticeKind.Info, warning); }
        catch (Exception error) { _logger.LogDebug(error, "A lifecycle hook for {Conversation} did not run.", ConversationId); }
    });

#endregion Hook lifecycle

#region Transcript journal

    /// <summary>Restores the turns the store has saved and the user's still-queued messages —
    /// call once when the conversation page first opens. The turns come from the journal when
    /// there is one, not only the bounded conversation store.</summary>
    public async Task LoadHistoryAsync(CancellationToken ct = default)
    {
        // The owner scope stays bound for the whole load and is released in the finally.
        var ownerScope = BindTaskOwner();
        try {
            // The ownership recovery check runs only when an owner is bound and the task is not
            // yet ready.
            if (ownerScope != null && !_taskReady) await TaskOwnerRecovery.CheckAsync(_services, ConversationId, ct).ConfigureAwait(false);
            // Runs the file-heavy loading on the thread pool.
            var (entries, saved) = await Task.Run(() => LoadHistoryCoreAsync(ct), ct).ConfigureAwait(false);
            await LoadGoalAsync(ct).ConfigureAwait(false);
            var sessions = _services.GetService<WorkspaceSessionCatalog>();
            if (sessions is not null)
                await sessions.RestoreLegacySelectionAsync(ConversationId, saved?.ActiveLane, saved?.ActiveModel, ct).ConfigureAwait(false);
            // IO, access and argument errors leave the previous plan in place and are logged; any
            // other error propagates.
            if (_plans is not null)
                try { var loaded = await Task.Run(() => _plans.GetAsync(ConversationId, ct).AsTask(), ct).ConfigureAwait(false); lock (_gate) _plan = loaded; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { _logger.LogWarning("Could not load the task list for {Conversation}.", ConversationId); }
            lock (_gate)
            {
                ResetEntries(entries);
                if (saved is not null)
                {
                    // Replaces the in-memory queue. It is paused whenever messages were saved, so
                    // two restored messages with QueuePaused false still come back paused and do
                    // not run by themselves.
                    _queue.Clear();
                    _queue.AddRange(saved.Queue);
                    _queuePaused = saved.QueuePaused || saved.Queue.Count > 0;
                    ActiveLane = saved.ActiveLane;
                    ActiveModel = saved.ActiveModel;
                    // The saved route becomes the observed route, stamped with load time because
                    // the real observation time is not stored.
                    if (saved.ActiveLane is { } laneHint && saved.ActiveModel is { } modelHint)
                        _observedModelRoutes = [new AgentModelRoute(laneHint, null, modelHint, CodingModelLocation.Unknown, DateTime.UtcNow, "Saved last route; observation time is load time")];
                    _jobStarted = saved.StartedUtc; _jobRequest = saved.Request; _jobAssistance = saved.Assistance; _jobLocalInferenceOnly = saved.LocalInferenceOnly;
                    _planMode = saved.PlanMode; _planRevision = saved.PlanRevision; _lastPlanCommand = saved.LastPlanCommand;
                    _proposalId = saved.ProposalId; _proposalText = saved.ProposalText; _proposalPlanUpdatedUtc = saved.ProposalPlanUpdatedUtc;
                    _planProposed = _planMode && _proposalId is not null;
                    // Without an explicit turn id, the turn of the last recorded switch is used.
                    _savedRouteSwitchTurnId = saved.RouteSwitchTurnId ?? saved.RouteSwitches.LastOrDefault()?.TurnId;
                    // Switches still Prepared or Requested can no longer be confirmed by the
                    // closed run, so they are restored as Failed.
                    _savedRouteSwitches = saved.RouteSwitches.Select(r => r.Status is RouteSwitchStatus.Prepared or RouteSwitchStatus.Requested
                        ? r with { Status = RouteSwitchStatus.Failed, Reason = "The run closed before the switch was confirmed." } : r).ToArray();
                    // A missing continuation is rebuilt from the saved request, or left null when
                    // there is no request.
                    _jobOpinionsObtained = saved.OpinionsObtained; _jobContinuation = saved.Continuation ?? (saved.Request is null ? null : new CodingContinuationContext(saved.Request));
                    _jobAttachments = saved.Attachments;
                    _jobState = saved.State == "Running" ? "Interrupted" : saved.State;
                    _jobIsGoal = saved.IsGoal;
                    _elapsed = saved.Elapsed; _completedToolCalls = saved.CompletedToolCalls; _reportedTokens = saved.ReportedTokens; _reportedCost = saved.ReportedCostUsd; _acceptance = saved.Acceptance;
                    // The interrupted notice is added only once, even if history is loaded again.
                    if (_jobState == "Interrupted" && !_entries.OfType<NoticeEntry>().Any(n => n.Kind == NoticeKind.Info && n.Text == InterruptedNotice))
                        AddNoticeUnlocked(NoticeKind.Info, InterruptedNotice);
                }
            }
            // Writes the restored state back only when a saved job existed.
            if (saved is not null) await PersistAsync().ConfigureAwait(false);
            // Readiness is set only after the state is restored and persisted, which lets
            // OnRunAdmissionAvailable go on to attempt the repair continuation.
            lock (_gate) _taskReady = true;
            Changed?.Invoke();
            await TryContinueAfterInstalledRepairAsync(ct).ConfigureAwait(false);
        }
        finally { ownerScope?.Dispose(); }
    }

    private async Task<(List<TranscriptEntry> Entries, ConversationJob? Saved)> LoadHistoryCoreAsync(CancellationToken ct)
    {
        // Drains pending journal writes so that the reads below see them.
        await DrainJournalAsync().ConfigureAwait(false);
        var messages = _services.GetService<IAgentSessionStore>();
        IReadOnlyList<ChatMessage> transcript = Array.Empty<ChatMessage>();
        // A failed read of the provider transcript only degrades the tool cards; cancellation
        // still propagates.
        if (messages is not null)
            try { transcript = await messages.LoadAsync(ConversationId, ct).ConfigureAwait(false); }
            catch (Exception error) when (error is not OperationCanceledException)
            { _logger.LogWarning(error, "Could not read the provider transcript for {Conversation}; tool cards may be incomplete.", ConversationId); }

        var saved = _jobs?.Load(ConversationId);
        var reconcileFrom = 0;
        List<TranscriptEntry> entries;
        // One self-contained, ordered record: the UI can be rebuilt at any time by replaying it.
        if (_journal != null && _journal.Exists(ConversationId))
        {
            // The journal takes priority and also says from which provider message interrupted
            // tools are reconciled.
            var replay = _journal.Load(ConversationId);
            entries = replay.Entries.ToList();
            reconcileFrom = replay.ReconcileFromMessage;
        }
        else if (saved?.Entries is { Count: > 0 })
        {
            // Entries from the saved job are written to the journal, so the next load takes the
            // journal path.
            entries = saved.Entries.Select(entry => entry.Restore()).ToList();
            JournalRange(entries);
        }
        else
        {
            // As a last resort, history is rebuilt from the conversation store's turns plus the
            // provider transcript.
            var store = _services.GetRequiredService<IConversationStore>();
            IReadOnlyList<ChatTurnInfo> turns = await store.LoadTurnsAsync(ConversationId, ct).ConfigureAwait(false);
            entries = TranscriptHistory.Build(turns, transcript);
            if (entries.Count > 0) JournalRange(entries); // first persistent history for this conversation
        }
        // Entries that reconciliation restores for interrupted tool calls are journaled, and the
        // second drain makes sure they are written before the method returns.
        var restored = TranscriptHistory.ReconcileInterruptedTools(entries, transcript, reconcileFrom, saved is null);
        if (restored.Count > 0) JournalRange(restored);
        await DrainJournalAsync().ConfigureAwait(false);
        return (entries, saved);
    }

    /// <summary>
    /// Forwards to TrySendCore without a logical run id.
    /// </summary>
    public bool TrySend(string text, string laneName,
       CodingPermissionMode permissionMode = CodingPermissionMode.Autonomous, bool? allowHandOff = null,
       string? modelOverride = null, bool isContinuation = false,
       IReadOnlyList<CodingAttachment>? attachments = null,
       TurnOrigin? origin = null)
       => TrySendCore(text, laneName, permissionMode, allowHandOff, modelOverride, isContinuation, attachments, origin);

    /// <summary>
    /// Agent reports are accepted only while the runner is not disposed, the queue is not paused,
    /// no goal run is active, and any current goal has ended.
    /// </summary>
    public bool CanAcceptAgentReport { get { lock (_gate) return !_disposed && !_queuePaused && !_runningGoal && (_goal is null || GoalEnded(_goal)); } }


#endregion Transcript journal
}

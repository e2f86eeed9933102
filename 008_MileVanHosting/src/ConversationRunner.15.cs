/*
 * Runs one chat's agent turns in the background and holds the transcript, follow-up queue and job
 * metadata that observers read through locked snapshot properties. A turn starts in TrySendCore,
 * which sets the running flag under the lock and launches RunTurnAsync. That method scrubs
 * secrets, runs prompt hooks, records the user entry and persists the job. It then pumps
 * orchestrator events through a bounded channel into Apply, which changes transcript entries under
 * _gate. Entries go to an append-only presentation journal through one ordered background chain,
 * while PersistAsync snapshots the job state and queue. Queue edits are serialized by
 * _queueControlGate and counted in _queueMutations, so StartNextQueued holds off while an edit is
 * in flight; FinishAsync records the outcome and decides whether the next queued turn starts.
 */
using System.Threading.Channels;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Memory;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;
using SydeTor.Skills.Models;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Files;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Extensions;
using MileVan.Hosting.Extensions;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Permissions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Secrets;

namespace MileVan.Hosting;

/// <summary>
/// Owns background execution for one chat. The UI observes events and can leave/return; work completion is
/// stored independently of a component lifetime.
/// </summary>
public sealed class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Added as an Info notice when a saved Running job is reloaded as Interrupted.
    /// LoadHistoryAsync compares existing notices against this exact text, so repeated loads do not
    /// stack copies.
    /// </summary>
    private const string InterruptedNotice =
        "Work was interrupted. Saved receipts are shown below; actions with no result have an unknown outcome. Continue to inspect the workspace before taking further action.";

    private readonly IServiceProvider _services;
    private readonly ILogger<ConversationRunner> _logger;
    private readonly UiPermissionBroker? _broker;
    private readonly UiUserQuestionBroker? _questions;
    private readonly SecretIntake? _secrets;
    private readonly FileConversationJobStore? _jobs;
    private readonly FileTranscriptJournal? _journal;
    /// <summary>
    /// Held by PersistAsync from the moment it takes a snapshot until the store has saved it, so
    /// metadata snapshots reach the job store in the order they were taken.
    /// </summary>
    private readonly SemaphoreSlim _journalGate = new(1, 1);
    private readonly IDisposable? _brokerSubscription;
    private readonly IDisposable? _questionSubscription;
    /// <summary>
    /// The visible transcript, in display order. Every access happens under _gate, and the Entries
    /// property hands out a copy.
    /// </summary>
    private readonly List<TranscriptEntry> _entries = [];
    /// <summary>
    /// Mirrors _entries by reference identity. Journal writes only entries found here, so an entry
    /// dropped by a clear or reset stays out of the journal even if a late event still holds it.
    /// </summary>
    private readonly HashSet<TranscriptEntry> _live = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Guards only _journalTail. It is separate from _gate, so enqueueing a journal write never
    /// waits on conversation state.
    /// </summary>
    private readonly object _journalChainGate = new();
    /// <summary>
    /// The last task in the journal write chain. Each EnqueueJournal call replaces it with a
    /// continuation, and draining means awaiting its current value.
    /// </summary>
    private Task _journalTail = Task.CompletedTask;
    /// <summary>
    /// Guards nearly all mutable state below. Changed, TurnFinished and broker calls are mostly
    /// invoked after this lock is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tool cards that have started but not completed, keyed by tool call id. When a turn ends, any
    /// card still here is marked Unknown.
    /// </summary>
    private readonly Dictionary<string, ToolCallEntry> _openTools = new();
    private readonly List<QueuedTurn> _queue = new();
    /// <summary>
    /// One token source per turn, created in TrySendCore and cancelled by Cancel, steering,
    /// provider failure or disposal.
    /// </summary>
    private CancellationTokenSource? _turnCts;
    private Task? _turnTask;
    /// <summary>
    /// The assistant entry currently receiving text and reasoning chunks. It is null between
    /// segments, and Streaming() creates a new one on demand.
    /// </summary>
    private AssistantEntry? _streaming;
    /// <summary>
    /// Incremented once for every event written into a turn's channel, giving each event a sequence
    /// number.
    /// </summary>
    private long _producedEvents;
    /// <summary>
    /// ClearTranscript copies the produced-event count here. Events numbered at or below it are
    /// applied without adding entries, so a clear is not refilled by events already in flight.
    /// </summary>
    private long _clearedThroughEvent;
    private bool _applyingClearedEvent;
    /// <summary>
    /// Holds "Idle", "Running", "Interrupted", "Stopped", "Failed", "Completed" or "Incomplete" in
    /// this code, or whatever state a saved job carried.
    /// </summary>
    private string _jobState = "Idle";
    /// <summary>
    /// The original request of the current or last job. Steering and interrupted-work continuation
    /// both need it to be non-null.
    /// </summary>
    private string? _jobRequest;
    private CodingContinuationContext? _jobContinuation;
    private IReadOnlyList<CodingAttachment> _jobAttachments = Array.Empty<CodingAttachment>();
    private DateTime? _jobStarted;
    /// <summary>
    /// While true, queued follow-ups are held. The only exception is a steering item at the head
    /// while a steering resume is armed.
    /// </summary>
    private bool _queuePaused;
    private TimeSpan _elapsed;
    private int _completedToolCalls;
    private long? _reportedTokens;
    private decimal? _reportedCost;
    private CodingAcceptanceResult? _acceptance;
    private string? _phase;
    /// <summary>
    /// Counts queue edits in progress. StartNextQueued refuses to dequeue while it is above zero.
    /// </summary>
    private int _queueMutations;
    /// <summary>
    /// Set when a steering correction has stopped the active turn on purpose. It lets FinishAsync
    /// and StartNextQueued run the paused steering item.
    /// </summary>
    private bool _resumeSteering;
    /// <summary>
    /// Bumped by every Cancel call. SteerCoreAsync compares it before and after its persist, so a
    /// Stop pressed in between wins over the correction.
    /// </summary>
    private int _stopGeneration;
    private bool _disposed;
    /// <summary>
    /// Bumped for each started turn. A steer captured against one turn is refused if a different
    /// turn is running by the time it takes the queue gate.
    /// </summary>
    private long _turnSequence;
    /// <summary>
    /// These three flags keep send, undo, fork and clear from overlapping. Each operation checks
    /// the relevant flags under _gate before setting its own.
    /// </summary>
    private bool _undoing;
    private bool _forking;
    private bool _clearing;
    /// <summary>
    /// The last checkpoint-unavailable reason shown. A turn only announces a reason that differs
    /// from this one.
    /// </summary>
    private string? _checkpointNotice;
    private readonly IConversationPlanStore? _plans;
    private ConversationPlan _plan = ConversationPlan.Empty;
    private bool _planMode;
    private bool _planProposed;
    /// <summary>
    /// Set by RequestCompaction. The next RunTurnAsync consumes it and resets it to false.
    /// </summary>
    private bool _compactNextTurn;
    /// <summary>
    /// Context produced by SessionStart hooks and waiting for the next turn to take it.
    /// </summary>
    private string? _pendingSessionContext;
    /// <summary>
    /// The SessionEnd hook task started by the first Dispose. DisposeAsync waits for it for a
    /// bounded time.
    /// </summary>
    private Task? _sessionEnd;
    /// <summary>
    /// Serializes queue edits: enqueue, change, remove and steer. One edit's read-modify-persist
    /// sequence cannot interleave with another's.
    /// </summary>
    private readonly SemaphoreSlim _queueControlGate = new(1, 1);
    /// <summary>
    /// Volatile so IsRunning can be read without the lock. TrySendCore sets it under _gate, and
    /// FinishAsync clears it after the final persist.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the runner keeps
    /// changing the queue.
    /// </summary>
    public IReadOnlyList<QueuedTurn> QueuedMessages { get { lock (_gate) return [.. _queue]; } }
    /// <summary>
    /// Optional services resolve to null when they are not registered. The permission and question
    /// brokers are kept only when they are the UI implementations, because the `as` cast yields
    /// null for anything else. The subscriptions made here are released in Dispose.
    /// </summary>
    public ConversationRunner(IServiceProvider services, string conversationId)
    {
        _services = services;
        ConversationId = conversationId;
        _logger = services.GetRequiredService<ILogger<ConversationRunner>>();
        _broker = services.GetService<SydeTor.Agent.Runtime.IPermissionBroker>() as UiPermissionBroker;
        _secrets = services.GetService<SecretIntake>();
        _jobs = services.GetService<FileConversationJobStore>();
        _journal = services.GetService<FileTranscriptJournal>();
        if (_broker is not null) _brokerSubscription = _broker.Subscribe(OnPermissionRequested);
        _questions = services.GetService<IUserQuestionBroker>() as UiUserQuestionBroker;
        if (_questions is not null) _questionSubscription = _questions.Subscribe(OnQuestionRequested);
        _plans = services.GetService<IConversationPlanStore>();
        if (_plans is not null)
        {
            _plans.Changed += OnPlanChanged;
        }
    }

    public ConversationPlan Plan { get { lock (_gate) return _plan; } }
    public bool PlanMode { get { lock (_gate) return _planMode; } }
    /// <summary>A proposal is in the transcript and waiting for the user to approve or revise it.</summary>
    public bool PlanAwaitingApproval { get { lock (_gate) return _planMode && _planProposed && !_running; } }
    public bool CompactNextTurn { get { lock (_gate) return _compactNextTurn; } }

    /// <summary>Requests model-based compaction at the start of the next prompt (manual /compact).</summary>
    public bool RequestCompaction()
    {
        lock (_gate)
        {
            if (_running)
            {
                return false;
            }

            _compactNextTurn = true;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Does nothing, and raises no Changed, when the mode is already as requested. Any real toggle
    /// clears _planProposed, so an older proposal is no longer offered for approval.
    /// </summary>
    public void SetPlanMode(bool enabled)
    {
        lock (_gate)
        {
            if (_planMode == enabled)
            {
                return;
            }

            _planMode = enabled;
            _planProposed = false;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Approves the proposed plan: plan mode turns off and the agent executes the approved plan with full
    /// tools, so the explicit approval is the final authorization.
    /// </summary>
    public async Task<bool> ApprovePlanAsync(
        string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default,
        bool? allowHandOff = null,
        string? modelOverride = null)
    {
        // Both plan flags are cleared before sending. RunTurnAsync reads _planMode when it starts,
        // so the implementing turn runs with PlanMode false.
        lock (_gate)
        {
            _planMode = false;
            _planProposed = false;
        }

        Changed?.Invoke();
        const string message =
            "Plan approved. Implement the approved plan now, step by step, updating the task list as you go, and verify the result.";
        if (TrySend(message, laneName, permissionMode, allowHandOff, modelOverride))
        {
            // Started straight away: while Running, EnqueueAsync would append to the queue where a
            // previously queued follow-up could start first. StartNextQueued only runs when idle, so this
            // dequeues the prompt the instant the turn is free — before anything already queued.
            return true;
        }

        // A turn was already running (or the store refused): queue it so the approval is never lost.
        return await EnqueueAsync(message, laneName, permissionMode, allowHandOff, modelOverride).ConfigureAwait(false);
    }

    /// <summary>
    /// The plan store raises Changed for every conversation it holds, so events for other ids are
    /// ignored by an ordinal comparison.
    /// </summary>
    private void OnPlanChanged(string conversationId, ConversationPlan plan)
    {
        if (!string.Equals(conversationId, ConversationId, StringComparison.Ordinal))
        {
            return;
        }

        lock (_gate)
        {
            _plan = plan;
        }

        Changed?.Invoke();
    }

    public string ConversationId { get; }
    public bool IsRunning => _running;
    public string? ActiveLane { get; private set; }
    public string? ActiveModel { get; private set; }
    public string JobState { get { lock (_gate) return _jobState; } }
    public DateTime? JobStartedUtc { get { lock (_gate) return _jobStarted; } }
    public bool QueuePaused { get { lock (_gate) return _queuePaused; } }
    public bool HasInterruptedWork { get { lock (_gate) return _jobState == "Interrupted" && _jobRequest is not null; } }
    public TimeSpan Elapsed { get { lock (_gate) return _elapsed; } }
    public int CompletedToolCalls { get { lock (_gate) return _completedToolCalls; } }
    public long? ReportedTokens { get { lock (_gate) return _reportedTokens; } }
    public decimal? ReportedCostUsd { get { lock (_gate) return _reportedCost; } }
    public CodingAcceptanceResult? Acceptance { get { lock (_gate) return _acceptance; } }
    public string? Phase { get { lock (_gate) return _phase; } }
    public IReadOnlyList<TranscriptEntry> Entries { get { lock (_gate) return [.. _entries]; } }
    public event Action? Changed;
    public event Action<TurnResult>? TurnFinished;

    /// <summary>
    /// Runs SessionStart hooks and stages their context for the first prompt. Callable while the session
    /// is idle; warnings are shown as notices and context is staged once the hooks return.
    /// </summary>
    public async Task RunSessionStartHooksAsync(string source, CancellationToken ct = default)
    {
        SessionStartHookResult result = await MileVanTurnHooks.SessionStartAsync(_services, ConversationId, source, ct)
            .ConfigureAwait(false);
        foreach (string warning in result.Warnings)
        {
            AddNotice(NoticeKind.Info, warning);
        }

        if (result.Context is null)
        {
            return;
        }

        lock (_gate)
        {
            _pendingSessionContext = _pendingSessionContext is null
                ? result.Context
                : _pendingSessionContext + "\n\n" + result.Context;
        }
    }

    private string? TakePendingSessionContext()
    {
        // Reading and clearing happen in one lock, so staged context is handed to exactly one
        // turn.
        lock (_gate)
        {
            string? context = _pendingSessionContext;
            _pendingSessionContext = null;
            return context;
        }
    }

    /// <summary>Lifecycle-hook diagnostics are best-effort: they must never block or fail the turn.</summary>
    private void RunHookInBackground(Func<Task<IReadOnlyList<string>>> run) => _ = Task.Run(async () =>
    {
        try
        {
            foreach (string warning in await run().ConfigureAwait(false))
            {
                AddNotice(NoticeKind.Info, warning);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "A lifecycle hook for {Conversation} did not run.", ConversationId);
        }
    });

    /// <summary>
    /// Order matters here. Core loading runs on the thread pool, then the session catalog restores
    /// its legacy selection, then the task list is restored, and finally entries and job metadata
    /// are replaced in one lock so observers see a consistent state.
    /// </summary>
    public async Task LoadHistoryAsync(CancellationToken ct = default)
    {
        (List<TranscriptEntry> entries, ConversationJob? saved) = await Task.Run(() => LoadHistoryCoreAsync(ct), ct).ConfigureAwait(false);
        WorkspaceSessionCatalog? catalog = _services.GetService<WorkspaceSessionCatalog>();
        if (catalog is not null)
        {
            await catalog.RestoreLegacySelectionAsync(ConversationId, saved?.ActiveLane, saved?.ActiveModel, ct).ConfigureAwait(false);
        }

        if (_plans is not null)
        {
            try
            {
                ConversationPlan restoredPlan = await Task.Run(
                    () => _plans.GetAsync(ConversationId, ct).AsTask(),
                    ct).ConfigureAwait(false);
                lock (_gate)
                {
                    _plan = restoredPlan;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only file, access and argument failures are absorbed. The previous plan then
                // stays in place, and any other exception propagates out of the load.
                _logger.LogWarning("Could not load the task list for {Conversation}.", ConversationId);
            }
        }
        lock (_gate)
        {
            ResetEntries(entries);
            if (saved is not null)
            {
                _queue.Clear();
                _queue.AddRange(saved.Queue);
                // A restored queue with items is held even if it was saved unpaused. For example,
                // QueuePaused false with two queued turns loads as paused, so nothing starts until
                // ResumeQueueAsync.
                _queuePaused = saved.QueuePaused || saved.Queue.Count > 0;
                ActiveLane = saved.ActiveLane;
                ActiveModel = saved.ActiveModel;
                _jobStarted = saved.StartedUtc;
                _jobRequest = saved.Request;
                // Saves without a continuation context get one built from the saved request with
                // no updates. A missing request leaves it null.
                _jobContinuation = saved.Continuation ?? (saved.Request is null ? null : new CodingContinuationContext(saved.Request, Array.Empty<string>()));
                _jobAttachments = saved.Attachments;
                // After a load no turn is running in this runner, so a job saved as Running is
                // shown as Interrupted and becomes eligible for ContinueInterruptedWork.
                _jobState = saved.State == "Running" ? "Interrupted" : saved.State;
                _elapsed = saved.Elapsed;
                _completedToolCalls = saved.CompletedToolCalls;
                _reportedTokens = saved.ReportedTokens;
                _reportedCost = saved.ReportedCostUsd;
                _acceptance = saved.Acceptance;
                if (_jobState == "Interrupted" && !_entries.OfType<NoticeEntry>().Any(n => n.Kind == NoticeKind.Info && n.Text == InterruptedNotice))
                {
                    AddNoticeUnlocked(NoticeKind.Info, InterruptedNotice);
                }
            }
        }
        // A load that interrupted a running job changes persisted state; write it back. Otherwise the
        // metadata stays untouched (11c).
        if (saved is not null) await PersistAsync().ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Picks one transcript source and returns it together with the saved job metadata. Any
    /// migrated or repaired entries are written to the journal before it returns.
    /// </summary>
    private async Task<(List<TranscriptEntry> Entries, ConversationJob? Saved)> LoadHistoryCoreAsync(CancellationToken ct)
    {
        // A slow writer must not lose the presentation tail to a restart: drain anything still queued
        // before reading the append-only journal (it is the transcript of record, 13b).
        await DrainJournalAsync().ConfigureAwait(false);
        // The provider transcript is used to build history and to reconcile interrupted tool
        // cards. A read failure other than cancellation degrades to an empty transcript with a
        // warning.
        IAgentSessionStore? transcripts = _services.GetService<IAgentSessionStore>();
        IReadOnlyList<ChatMessage> transcript = Array.Empty<ChatMessage>();
        if (transcripts is not null)
        {
            try { transcript = await transcripts.LoadAsync(ConversationId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not read the provider transcript for {Conversation}; tool cards may be incomplete.", ConversationId);
            }
        }

        // Source priority (13b/19a): append-only presentation journal → the metadata's embedded transcript →
        // provider-derived compatibility.
        ConversationJob? saved = _jobs?.Load(ConversationId);
        // Journal-loaded history carries its own reconcile start point. The legacy and store-built
        // paths reconcile from the first provider message.
        int reconcileFrom = 0;
        List<TranscriptEntry> entries;
        if (_journal?.Exists(ConversationId) == true)
        {
            TranscriptJournalContents journaled = _journal.Load(ConversationId);
            entries = [.. journaled.Entries];
            reconcileFrom = journaled.ReconcileFromMessage;
        }
        else if (saved?.Entries is { Count: > 0 } legacy)
        {
            // Entries embedded in legacy job metadata are restored and copied into the journal, so
            // later loads take the journal path.
            entries = [.. legacy.Select(e => e.Restore())];
            JournalRange(entries);
        }
        else
        {
            // No journal and no embedded entries: history is rebuilt from stored turns plus the
            // provider transcript, and journaled only when something was built.
            IReadOnlyList<ChatTurnInfo> turns = await _services.GetRequiredService<IConversationStore>()
                .LoadTurnsAsync(ConversationId, ct).ConfigureAwait(false);
            entries = TranscriptHistory.Build(turns, transcript);
            if (entries.Count > 0) JournalRange(entries);
        }

        // Whatever reconciliation returns is appended to the journal as one range. The saved ==
        // null argument tells it whether job metadata existed.
        IReadOnlyList<TranscriptEntry> repaired = TranscriptHistory.ReconcileInterruptedTools(
            entries, transcript, reconcileFrom, saved == null);
        if (repaired.Count > 0) JournalRange(repaired);
        // This second drain makes sure the migration and repair writes queued above have finished
        // before the caller sees the entries.
        await DrainJournalAsync().ConfigureAwait(false);
        return (entries, saved);
    }

    /// <summary>
    /// Starts a turn at once or returns false. It returns false for blank text or while the runner
    /// is disposed, running, undoing or forking, and it never queues the prompt.
    /// </summary>
    public bool TrySend(
        string text,
        string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default,
        bool? allowHandOff = null,
        string? modelOverride = null,
        bool isContinuation = false,
        IReadOnlyList<CodingAttachment>? attachments = null,
        TurnOrigin? origin = null) =>
        TrySendCore(text, laneName, permissionMode, allowHandOff, modelOverride, isContinuation, attachments, origin, continuation: null);

    private bool TrySendCore(
        string text, string laneName, CodingPermissionMode permissionMode, bool? allowHandOff,
        string? modelOverride, bool isContinuation, IReadOnlyList<CodingAttachment>? attachments, TurnOrigin? origin,
        CodingContinuationContext? continuation)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The busy checks and setting _running share one lock, so two concurrent callers cannot
        // both start a turn.
        lock (_gate)
        {
            if (_disposed || _running || _undoing || _forking) return false;
            // No turn is running at this point, so the previous turn's token source is disposed
            // before it is replaced.
            _turnCts?.Dispose();
            _turnCts = new CancellationTokenSource();
            CancellationToken ct = _turnCts.Token;
            _running = true;
            _turnSequence++;
            // Cleared synchronously so restore/save cannot flash a stale value; the turn sets it again
            // once it has recorded the user's message.
            _jobRequest = null;
            // Started with CancellationToken.None so the task body always runs. Even a turn
            // cancelled immediately reaches FinishAsync and clears _running. Attachments are
            // copied into a fresh array.
            _turnTask = Task.Run(() => RunTurnAsync(
                text, laneName, permissionMode, allowHandOff, modelOverride, isContinuation, attachments?.ToArray() ?? Array.Empty<CodingAttachment>(), ct, origin, continuation), CancellationToken.None);
            return true;
        }
    }

    /// <summary>
    /// Bumping the stop generation makes any steer in progress abandon its resume. Clearing
    /// _resumeSteering and pausing the queue stops FinishAsync from starting further queued work.
    /// Pending questions are declined outside the lock.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _stopGeneration++;
            _resumeSteering = false;
            _queuePaused = true;
            _turnCts?.Cancel();
        }
        DeclinePendingQuestions();
    }
    /// <summary>
    /// Secrets are scrubbed before the queue gate is taken. If scrubbing fails, nothing is queued.
    /// The item is added and persisted under the gate, a persist failure removes it again and
    /// pauses the queue, and the finally block tries to start the queue, so an idle, unpaused
    /// runner begins the new item at once.
    /// </summary>
    public async Task<bool> EnqueueAsync(
        string text,
        string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default,
        bool? allowHandOff = null,
        string? modelOverride = null,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        lock (_gate)
        {
            if (_disposed) return false;
        }

        string laneMessage;
        try { laneMessage = await IntakeSecretsAsync(text, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception)
        {
            AddNotice(NoticeKind.Error, "Could not protect credentials. Your follow-up was not queued. Retry or save credentials in Settings.");
            Changed?.Invoke();
            return false;
        }

        // The mutation counter is raised after the gate is acquired and lowered before it is
        // released. StartNextQueued can therefore only run a queue item between edits.
        await _queueControlGate.WaitAsync().ConfigureAwait(false);
        lock (_gate) _queueMutations++;
        QueuedTurn? queuedTurn = null;
        try
        {
            lock (_gate)
            {
                // Re-check for disposal before accepting the prompt, so a workspace unload can never
                // leave a queued prompt behind that no receiver will ever serve.
                if (_disposed) return false;
                // The positional flag is true for any mode other than Default. The named
                // PermissionMode string is what Mode tries to parse first when the item is later
                // started.
                queuedTurn = new QueuedTurn(laneMessage, laneName, permissionMode != CodingPermissionMode.Default, allowHandOff)
                {
                    PermissionMode = CodingPermissionPolicy.Name(permissionMode),
                    ModelOverride = modelOverride,
                    Attachments = attachments?.ToArray() ?? Array.Empty<CodingAttachment>()
                };
                _queue.Add(queuedTurn);
            }
            // The prompt is accepted only once it is durable. On failure it is removed and the
            // queue paused, so a later restart cannot surface work the user was told was not
            // queued.
            try { await PersistAsync().ConfigureAwait(false); }
            catch (Exception)
            {
                lock (_gate) { _queue.Remove(queuedTurn); _queuePaused = true; }
                AddNotice(NoticeKind.Error, "Could not save your follow-up. It was not queued. Check the data folder and retry.");
                Changed?.Invoke();
                return false;
            }
            return true;
        }
        finally
        {
            lock (_gate) _queueMutations--;
            _queueControlGate.Release();
            Changed?.Invoke();
            StartNextQueued();
        }
    }

    public Task RemoveQueued(int index) => RemoveQueuedAsync(index);
    /// <summary>
    /// The index is turned into an id under the lock, and removal goes by id. An out-of-range index
    /// does nothing.
    /// </summary>
    public async Task RemoveQueuedAsync(int index)
    {
        string? id;
        lock (_gate) id = index >= 0 && index < _queue.Count ? _queue[index].Id : null;
        if (id is not null) await RemoveQueuedAsync(id).ConfigureAwait(false);
    }
    public Task<bool> RemoveQueuedAsync(string id) => ChangeQueuedAsync(id, replacement: null);
    /// <summary>
    /// Only the text changes. The record `with` copy keeps the same Id, lane, mode, attachments and
    /// steering fields.
    /// </summary>
    public async Task<bool> UpdateQueuedAsync(string id, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string protectedText;
        try { protectedText = await IntakeSecretsAsync(text, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception)
        {
            AddNotice(NoticeKind.Error, "Could not protect the edited prompt. The queued message was not changed.");
            Changed?.Invoke();
            return false;
        }
        return await ChangeQueuedAsync(id, protectedText).ConfigureAwait(false);
    }

    /// <summary>
    /// A null replacement removes the item, and a non-null one swaps in the new text at the same
    /// position. The change is persisted before success is reported.
    /// </summary>
    private async Task<bool> ChangeQueuedAsync(string id, string? replacement)
    {
        // A release captured before this mutation belongs to an older queue snapshot. It may still be starting
        // that item; wait until this user edit completes so we cannot replace the same queue position twice.
        await _queueControlGate.WaitAsync().ConfigureAwait(false);
        QueuedTurn? original = null;
        int index = -1;
        lock (_gate) _queueMutations++;
        try
        {
            lock (_gate)
            {
                index = _queue.FindIndex(q => q.Id == id);
                if (_disposed || index < 0) return false;
                original = _queue[index];
                // An unknown id or a disposed runner returns false before anything is changed. The
                // catch below then has nothing to restore because original is still null.
                if (replacement is null) _queue.RemoveAt(index);
                else _queue[index] = original with { Text = replacement };
            }
            await PersistAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            lock (_gate)
            {
                if (original is not null)
                {
                    // Rollback removes whatever now carries the id and puts the original back at
                    // its old index, clamped to the current length. For example, index 3 in a
                    // queue that now has 2 items becomes index 2, which is the end. The queue is
                    // paused so the restored prompt does not start unnoticed.
                    _queue.RemoveAll(q => q.Id == id);
                    _queue.Insert(Math.Min(index, _queue.Count), original);
                }
                _queuePaused = true;
            }
            AddNotice(NoticeKind.Error, "Could not save the queue change. The original prompt is still queued and paused.");
            return false;
        }
        finally
        {
            lock (_gate) _queueMutations--;
            _queueControlGate.Release();
            Changed?.Invoke();
            StartNextQueued();
        }
    }

    public Task<bool> SteerAsync(
        string text, string laneName,
        CodingPermissionMode permissionMode = CodingPermissionMode.Default, bool? allowHandOff = null,
        string? modelOverride = null,
        IReadOnlyList<CodingAttachment>? attachments = null) =>
        SteerCoreAsync(text, laneName, permissionMode, allowHandOff, modelOverride, queuedId: null, attachments);

    /// <summary>
    /// Starts from the queued item's values. SteerCoreAsync re-reads the same item under the lock
    /// before using it.
    /// </summary>
    public async Task<bool> SteerQueuedAsync(string id)
    {
        QueuedTurn? item;
        lock (_gate) item = _queue.FirstOrDefault(q => q.Id == id);
        return item is not null && await SteerCoreAsync(item.Text, item.Lane, item.Mode, item.AllowHandOff, item.ModelOverride, id, item.Attachments).ConfigureAwait(false);
    }

    /// <summary>
    /// A correction to the running job takes several steps. The running turn is captured by
    /// sequence and the text is scrubbed. Under the queue gate, a steering item is placed at the
    /// head of a paused queue and persisted, and only then is the active turn cancelled with
    /// _resumeSteering set. FinishAsync then starts that item as a continuation of the same job.
    /// </summary>
    private async Task<bool> SteerCoreAsync(
        string text, string laneName, CodingPermissionMode permissionMode, bool? allowHandOff,
        string? modelOverride, string? queuedId, IReadOnlyList<CodingAttachment>? attachments)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        long sequence;
        lock (_gate)
        {
            // This first check runs before the slow scrub. The same conditions are checked again
            // below once the queue gate is held.
            if (_disposed || !_running || _jobRequest is null) return false;
            sequence = _turnSequence;
        }

        string correction;
        try { correction = await IntakeSecretsAsync(text, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception)
        {
            AddNotice(NoticeKind.Error, "Could not protect the correction. Work was not interrupted.");
            Changed?.Invoke();
            return false;
        }

        await _queueControlGate.WaitAsync().ConfigureAwait(false);
        QueuedTurn? removed = null;
        QueuedTurn? pausedCorrection = null;
        int removedAt = -1;
        bool previousPause = false;
        int generation = 0;
        lock (_gate) _queueMutations++;
        try
        {
            lock (_gate)
            {
                // Refused if the turn changed during scrubbing or another correction is already
                // armed. In either case the second correction would not apply to the job it was
                // written for.
                if (_disposed || !_running || _jobRequest is null || _resumeSteering || _turnSequence != sequence) return false;
                generation = _stopGeneration;
                if (queuedId is not null)
                {
                    removedAt = _queue.FindIndex(q => q.Id == queuedId);
                    if (removedAt < 0) return false;
                    removed = _queue[removedAt];
                    // When steering from the queue, the stored item's already-scrubbed text and
                    // settings replace the arguments, and the item leaves its old position.
                    correction = removed.Text; laneName = removed.Lane; modelOverride = removed.ModelOverride;
                    permissionMode = removed.Mode; allowHandOff = removed.AllowHandOff;
                    _queue.RemoveAt(removedAt);
                }
                previousPause = _queuePaused;
                // The guard must already be durable before Stop is even available.
                _queuePaused = true;
                // Attachments are the job's attachments plus the new ones, de-duplicated by Id
                // with the first occurrence kept. The continuation context gains the correction as
                // an update.
                pausedCorrection = new QueuedTurn(correction, laneName, permissionMode != CodingPermissionMode.Default, allowHandOff)
                {
                    PermissionMode = CodingPermissionPolicy.Name(permissionMode),
                    ModelOverride = modelOverride,
                    IsSteering = true,
                    OriginalTask = _jobRequest,
                    Continuation = (_jobContinuation ?? new CodingContinuationContext(_jobRequest, Array.Empty<string>()))
                        .WithUpdate(correction),
                    Attachments = _jobAttachments.Concat(removed?.Attachments ?? attachments ?? Array.Empty<CodingAttachment>())
                        .DistinctBy(a => a.Id).ToArray()
                };
                // Placed first so it runs before any follow-up that was already queued.
                _queue.Insert(0, pausedCorrection);
            }
            await PersistAsync().ConfigureAwait(false);
            lock (_gate)
            {
                // If Cancel ran during the persist, the user's stop wins. The correction stays
                // queued and paused, the turn is not re-cancelled as a steer, and false is
                // returned.
                if (_disposed || generation != _stopGeneration) return false;
                _resumeSteering = true;
                _phase = "stopping before applying correction";
                _turnCts?.Cancel();
            }
            AddNotice(NoticeKind.Info, "Continuing the current task with your update after the active turn stops. Saved tool results will be kept.");
            return true;
        }
        catch (Exception)
        {
            // Rollback removes the steering item, restores the source item at its old index
            // clamped to the current length, and restores the earlier pause state.
            lock (_gate)
            {
                if (pausedCorrection is not null) _queue.Remove(pausedCorrection);
                if (removed is not null) _queue.Insert(Math.Min(removedAt, _queue.Count), removed);
                _queuePaused = previousPause;
            }
            AddNotice(NoticeKind.Error, "Could not save the correction. Work was not interrupted.");
            return false;
        }
        finally
        {
            lock (_gate) _queueMutations--;
            _queueControlGate.Release();
            Changed?.Invoke();
            StartNextQueued();
        }
    }

    /// <summary>
    /// Ignored while disposed or running. The unpaused state is persisted before anything starts,
    /// and if that fails the queue is paused again and nothing runs.
    /// </summary>
    public async Task ResumeQueueAsync()
    {
        lock (_gate) { if (_disposed || _running) return; _queuePaused = false; }
        try { await PersistAsync().ConfigureAwait(false); }
        catch (Exception)
        {
            lock (_gate) _queuePaused = true;
            AddNotice(NoticeKind.Error, "Could not save the resumed queue. No queued work was started. Check the data folder and retry.");
            Changed?.Invoke();
            return;
        }
        StartNextQueued();
    }

    /// <summary>
    /// Only works after a load has marked the saved job Interrupted and a request exists. The
    /// resume prompt is built from the saved continuation context and sent as a continuation with
    /// the saved attachments.
    /// </summary>
    public bool ContinueInterruptedWork(string laneName, CodingPermissionMode permissionMode, bool? allowHandOff, string? modelOverride = null)
    {
        string? request;
        lock (_gate)
        {
            if (_jobState != "Interrupted" || _disposed || _running) return false;
            request = _jobRequest;
        }
        if (request is null)
        {
            return false;
        }

        CodingContinuationContext context = _jobContinuation ?? new CodingContinuationContext(request, Array.Empty<string>());
        return TrySendCore(
            CodingContinuationPrompt.Resume(context),
            laneName,
            permissionMode,
            allowHandOff,
            modelOverride,
            isContinuation: true,
            _jobAttachments,
            origin: null,
            context);
    }

    /// <summary>
    /// Runs the head of the queue when nothing blocks it. It is called after every queue edit,
    /// after finished turns, after undo and after a fork, so the queue advances as soon as the
    /// runner becomes free.
    /// </summary>
    private void StartNextQueued()
    {
        lock (_gate)
        {
            if (_disposed || _running || _undoing || _forking || _queueMutations > 0 || _queue.Count == 0) return;
            // A paused job keeps its follow-ups held even across a restart. Only an explicit steering
            // resume (the pause our own correction order put in place) may consume the first item.
            if (_queuePaused && !(_resumeSteering && _queue[0].IsSteering)) return;
            // The head is removed before TrySendCore is called inside the same lock. Monitor locks
            // are re-entrant, so the guard checks made above still hold when TrySendCore sets
            // _running.
            QueuedTurn next = _queue[0]; _queue.RemoveAt(0); _resumeSteering = false;
            // A steering item runs as a continuation: its stored context, or one built from its
            // original task (or a generic inspection request) with its text as the only update.
            // Ordinary items send their text as is.
            CodingContinuationContext? continuation = !next.IsSteering ? null :
                next.Continuation ?? new CodingContinuationContext(next.OriginalTask ?? "Inspect the saved conversation.", [next.Text]);
            string message = continuation is null ? next.Text : CodingContinuationPrompt.Resume(continuation);
            TrySendCore(message, next.Lane, next.Mode, next.AllowHandOff, next.ModelOverride, next.IsSteering, next.Attachments, origin: null, continuation);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Maps the result to a job state in this order: cancelled becomes "Stopped" even when an error
    /// is also set, then an error becomes "Failed", then a completed turn becomes "Completed", and
    /// anything else "Incomplete". Every outcome except a clean completion pauses the queue.
    /// </summary>
    private async Task FinishAsync(TurnResult result)
    {
        lock (_gate)
        {
            _jobState = result.Cancelled ? "Stopped" : result.Error is not null ? "Failed" : result.Completed ? "Completed" : "Incomplete";
            if (result.Cancelled || result.Error is not null || !result.Completed) _queuePaused = true;
        }
        // The final state is persisted before _running is cleared, so no new turn can start and
        // persist over this snapshot.
        await PersistSafelyAsync().ConfigureAwait(false);
        _running = false;
        Changed?.Invoke();
        TurnFinished?.Invoke(result);
        // A cancel caused by steering still starts the queue, because the paused steering item is
        // allowed through. An incomplete but error-free turn also calls StartNextQueued, which
        // then finds the queue paused.
        if (_resumeSteering || (!result.Cancelled && result.Error is null)) StartNextQueued();
    }

    /// <summary>
    /// A Global grant is narrowed to Workspace, and a denial is always recorded as Once. The
    /// transcript card is updated and journaled under the lock, and the broker is answered
    /// afterwards.
    /// </summary>
    public void Respond(string requestId, bool approved, PermissionGrantScope scope = PermissionGrantScope.Once)
    {
        if (scope == PermissionGrantScope.Global)
        {
            scope = PermissionGrantScope.Workspace;
        }

        if (!approved)
        {
            scope = PermissionGrantScope.Once;
        }

        lock (_gate)
        {
            PermissionEntry? entry = _entries.OfType<PermissionEntry>().FirstOrDefault(p => p.RequestId == requestId);
            if (entry is not null)
            {
                entry.Approved = approved;
                // A denied card stores no scope. RevokePermission later only acts on cards whose
                // scope is Workspace.
                entry.Scope = approved ? scope : null;
                Journal(entry);
            }
        }
        _broker?.Respond(requestId, approved, scope);
        Changed?.Invoke();
    }

    /// <summary>
    /// Records the answer shown in the transcript and releases the blocked skill.
    /// Unknown or already-answered requests are a no-op returning false.
    /// </summary>
    public bool AnswerQuestion(string requestId, string? text, IReadOnlyList<string>? selected)
    {
        // The answer object is built from the inputs alone. With null text and no selection it
        // stands for a decline.
        UserAnswer answer = UserAnswer.From(text, selected);
        lock (_gate)
        {
            QuestionEntry? entry = _entries.OfType<QuestionEntry>().FirstOrDefault(q => q.RequestId == requestId);
            // Only a pending card is changed, so an already-answered card keeps its recorded
            // answer. The broker is still asked, and its reply is what gets returned.
            if (entry is not null && entry.IsPending)
            {
                entry.Answered = answer.Answered;
                entry.Answer = answer.Text;
                entry.Selected = answer.Selected;
                Journal(entry);
            }
        }

        bool delivered = _questions?.Answer(requestId, answer) == true;
        Changed?.Invoke();
        return delivered;
    }

    public bool DeclineQuestion(string requestId) => AnswerQuestion(requestId, text: null, selected: null);

    /// <summary>
    /// A turn is ending or the workspace is unloading: any question still on screen would block its
    /// skill until the broker timeout while the card offers buttons that can no longer be
    /// delivered. Resolve whatever is pending as declined.
    /// </summary>
    private void DeclinePendingQuestions()
    {
        // Every pending card is marked unanswered and journaled. Clearing the broker's state for
        // this conversation then releases any skill that is still waiting.
        List<QuestionEntry> pending;
        lock (_gate)
        {
            pending = [.. _entries.OfType<QuestionEntry>().Where(q => q.IsPending)];
            foreach (QuestionEntry entry in pending)
            {
                entry.Answered = false;
                Journal(entry);
            }
        }

        _questions?.ClearConversation(ConversationId);
        // Changed is raised only when at least one card was actually changed.
        if (pending.Count > 0)
        {
            Changed?.Invoke();
        }
    }

    private void OnQuestionRequested(PendingUserQuestion question)
    {
        // The question broker is shared, so requests for other conversations are ignored by an
        // ordinal id comparison.
        if (!string.Equals(question.ConversationId, ConversationId, StringComparison.Ordinal)) return;
        lock (_gate)
        {
            AddEntry(new QuestionEntry
            {
                RequestId = question.RequestId,
                Question = question.Request.Question,
                Context = question.Request.Context,
                Options = question.Request.Options.Select(o => new QuestionOption(o.Label, o.Description)).ToList(),
                AllowMultiple = question.Request.AllowMultiple,
                AllowFreeText = question.Request.AllowFreeText
            });
        }
        Changed?.Invoke();
    }

    /// <summary>Turns off a previously remembered workspace approval for this authorization state only.</summary>
    public bool RevokePermission(string requestId)
    {
        // Returns true if either the broker revoked the grant or a Workspace card here was not yet
        // marked revoked. The card is marked even when the broker reports nothing to revoke.
        bool revoked = _broker?.RevokeGrant(requestId) == true;
        lock (_gate)
        {
            PermissionEntry? entry = _entries.OfType<PermissionEntry>().FirstOrDefault(p => p.RequestId == requestId);
            if (entry is not null && entry.Scope == PermissionGrantScope.Workspace && !entry.GrantRevoked)
            {
                entry.GrantRevoked = true;
                Journal(entry);
                revoked = true;
            }
        }

        Changed?.Invoke();
        return revoked;
    }

    /// <summary>
    /// Clears this conversation's visible history while leaving provider auto-memory, queued work and
    /// approval state untouched. A clear marker is journaled so the next load starts clean.
    /// </summary>
    public void ClearTranscript()
    {
        // Refuses to run during a fork or another clear. The flag it sets makes ForkAsync refuse
        // while the clear is underway.
        lock (_gate)
        {
            if (_forking || _clearing) return;
            _clearing = true;
        }

        try
        {
            _broker?.ClearConversation(ConversationId);
            _questions?.ClearConversation(ConversationId);
            lock (_gate)
            {
                ResetEntries([]);
                // The watermark covers every event already written to the channel. For example, if
                // 40 events had been produced, events 1 to 40 that are applied later still update
                // counters, but they add no entries.
                _clearedThroughEvent = Interlocked.Read(ref _producedEvents);
                _streaming = null;
            }

            // The marker carries the provider transcript length at clear time, so the next load knows which
            // provider messages the cleared entries covered (12c).
            IAgentSessionStore? transcripts = _services.GetService<IAgentSessionStore>();
            // The marker write joins the same ordered chain as entry writes, so it lands after
            // everything journaled before the clear. EnqueueJournal returns early when there is no
            // journal, which is why _journal can be dereferenced inside.
            EnqueueJournal(async () =>
            {
                int knownMessages = 0;
                if (transcripts is not null)
                {
                    try { knownMessages = (await transcripts.LoadAsync(ConversationId).ConfigureAwait(false)).Count; }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not read the transcript length for the clear marker of {Conversation}.", ConversationId);
                    }
                }

                _journal!.AppendClear(ConversationId, knownMessages);
            }, "the transcript clear");
            Changed?.Invoke();
        }
        finally
        {
            lock (_gate) _clearing = false;
        }
    }

    private async Task RunTurnAsync(
        string text, string laneName, CodingPermissionMode permissionMode, bool? allowHandOff, string? modelOverride, bool isContinuation, IReadOnlyList<CodingAttachment> attachments, CancellationToken ct, TurnOrigin? origin = null, CodingContinuationContext? continuation = null)
    {
        TurnResult result = new();
        DateTime started = DateTime.UtcNow;
        // Improvement opportunities are evidence from this turn only and are never persisted (19c):
        // the assistant's prose progress notes already survive, while raw tool logs stay out of memory.
        var diagnostics = new List<TurnDiagnostic>();
        string message;
        try
        {
            // Continuations pass overwriteExisting false, because their text is rebuilt from text
            // that was already scrubbed when the job began.
            message = await IntakeSecretsAsync(text, ct, overwriteExisting: !isContinuation).ConfigureAwait(false);
            if (isContinuation)
            {
                lock (_gate)
                {
                    // The continuation falls back from the argument to the saved context, then to
                    // one built from the saved request or this message.
                    continuation ??= _jobContinuation ?? new CodingContinuationContext(_jobRequest ?? message, Array.Empty<string>());
                }

                // The original request and each update are scrubbed separately, and the
                // continuation is rebuilt from the scrubbed parts.
                string protectedOriginal = await IntakeSecretsAsync(continuation.OriginalRequest, ct, overwriteExisting: false).ConfigureAwait(false);
                var protectedUpdates = new List<string>();
                foreach (string update in continuation.Updates)
                {
                    protectedUpdates.Add(await IntakeSecretsAsync(update, ct, overwriteExisting: false).ConfigureAwait(false));
                }
                continuation = new CodingContinuationContext(protectedOriginal, protectedUpdates);
            }
        }
        catch (OperationCanceledException) { result.Cancelled = true; AddNotice(NoticeKind.Cancelled, "Stopped."); await FinishAsync(result).ConfigureAwait(false); return; }
        catch (Exception)
        {
            result.Error = "Could not protect credentials. Your message was not sent. Retry or save credentials in Settings.";
            _logger.LogWarning("Secret intake failed for {Conversation}; message was not sent.", ConversationId);
            AddNotice(NoticeKind.Error, result.Error);
            await FinishAsync(result).ConfigureAwait(false);
            return;
        }

        // Hooks and mentions may change what the model receives, while the transcript and job
        // request keep the scrubbed message the user wrote.
        string laneMessage = message;
        if (!isContinuation)
        {
            PromptHookResult hookResult;
            try
            {
                hookResult = await MileVanTurnHooks.BeforePromptAsync(_services, ConversationId, message, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                AddNotice(NoticeKind.Cancelled, "Stopped.");
                await FinishAsync(result).ConfigureAwait(false);
                return;
            }

            foreach (string warning in hookResult.Warnings)
            {
                AddNotice(NoticeKind.Info, warning);
            }

            // A blocked prompt ends the turn as Failed before a user entry is recorded or the job
            // is persisted.
            if (hookResult.Blocked)
            {
                result.Error = "A UserPromptSubmit hook blocked this message: " + hookResult.Reason;
                AddNotice(NoticeKind.Error, result.Error);
                await FinishAsync(result).ConfigureAwait(false);
                return;
            }

            laneMessage = hookResult.LaneMessage;

            // @file mentions contribute real files as additional context, off the UI thread.
            FileMentionExpansion mentions;
            try
            {
                mentions = await ExpandFileMentionsAsync(laneMessage, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                AddNotice(NoticeKind.Cancelled, "Stopped.");
                await FinishAsync(result).ConfigureAwait(false);
                return;
            }
            laneMessage = mentions.LaneMessage;
            foreach (string note in mentions.Notes)
            {
                AddNotice(NoticeKind.Info, note);
            }
        }

        // Staged session-start context is attached to whichever turn comes next, continuations
        // included, and is consumed here.
        laneMessage = laneMessage.WithSessionContext(TakePendingSessionContext());

        // The user entry and the job fields are set together. A new turn starts a fresh
        // continuation context from its message, and a continuation keeps its context. The
        // request, attachments, timer, counters and acceptance all reset for the new job.
        lock (_gate)
        {
            var entry = new UserEntry { Text = message, IsContinuation = isContinuation, Attachments = attachments };
            AddEntry(entry);
            Journal(entry);
            _jobContinuation = isContinuation
                ? continuation ?? _jobContinuation ?? new CodingContinuationContext(_jobRequest ?? message, Array.Empty<string>())
                : new CodingContinuationContext(message, Array.Empty<string>());
            _jobRequest = _jobContinuation.OriginalRequest;
            _jobAttachments = attachments;
            _jobStarted = started; _jobState = "Running"; _elapsed = TimeSpan.Zero;
            _completedToolCalls = 0; _reportedTokens = null; _reportedCost = null; _acceptance = null; _phase = "working";
        }
        bool retainJob;
        // Any persist failure stops the turn before a checkpoint or agent action, so there is
        // never running work without a saved job record.
        try { await PersistAsync().ConfigureAwait(false); retainJob = true; }
        catch (Exception) { retainJob = false; }
        if (!retainJob)
        {
            result.Error = "Could not save the job. No agent action was started. Check the data folder and retry.";
            AddNotice(NoticeKind.Error, result.Error);
            await FinishAsync(result).ConfigureAwait(false);
            return;
        }
        Changed?.Invoke();
        // Taken before the orchestrator runs, so the changes that CompleteCheckpointAsync records
        // cover this turn's tool work. It is null when checkpoints are unavailable.
        TurnCheckpoint? checkpoint = await BeginCheckpointAsync(ct).ConfigureAwait(false);
        // Unattended turns and scheduled turns get an unattended question scope from the broker,
        // which is disposed in the outer finally.
        IDisposable? questionGate = origin is { Unattended: true } or { Authority: "milevan-schedule" }
            ? _questions?.Unattended(ConversationId) : null;

        try
        {
            bool temporary = false;
            // The shared coding store is the one origin-wide conversation metadata surface (15b).
            WorkspaceSessionCatalog? catalog = _services.GetService<WorkspaceSessionCatalog>();
            if (catalog is not null)
            {
                try
                {
                    await catalog.TouchAsync(ConversationId, laneName, message, ct).ConfigureAwait(false);
                }
                catch (Exception) { _logger.LogWarning("Could not update session metadata for {Conversation}.", ConversationId); }
                try
                {
                    // Temporary (incognito) chats use a separate workspace root and its own session and
                    // journal; they are never archived among ordinary chats (20c).
                    WorkspaceSessionInfo? info = await catalog.GetAsync(ConversationId, ct).ConfigureAwait(false);
                    temporary = info?.Temporary == true;
                    permissionMode = MileVanPermissions.ForSession(permissionMode, info);
                }
                catch (Exception) when (!ct.IsCancellationRequested) { temporary = true; }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                    if (checkpoint is not null)
                    {
                        await CompleteCheckpointAsync(checkpoint, result).ConfigureAwait(false);
                    }

                    await FinishAsync(result).ConfigureAwait(false);
                    return;
                }
            }
            MileVan.Hosting.Memory.MileVanMemoryTurns? memoryTurns =
                _services.GetService<MileVan.Hosting.Memory.MileVanMemoryTurns>();
            var memoryTurn = memoryTurns?.Create(
                ConversationId,
                temporary,
                isContinuation ? null : message,
                Guid.NewGuid().ToString("N"));
            // The channel holds up to 512 events, and when it is full the producer waits. A slow
            // consumer slows the orchestrator rather than losing events. The single-reader and
            // single-writer settings match the one producer task and the loop below.
            var channel = Channel.CreateBounded<(long Sequence, TurnEvent Event)>(new BoundedChannelOptions(512)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            ICodingTurnOrchestrator orchestrator = _services.GetRequiredService<ICodingTurnOrchestrator>();
            bool planMode;
            bool compact;
            // Plan mode and the compaction request are read once for the whole turn. _planProposed
            // is cleared so approval is not offered while this turn is still running.
            lock (_gate)
            {
                planMode = _planMode;
                _planProposed = false;
                compact = _compactNextTurn;
                _compactNextTurn = false;
            }

            CodingPermissionPolicy permissionPolicy = await MileVanPermissions.PolicyAsync(permissionMode, _services).ConfigureAwait(false);
            CodingTurnRequest request = MileVanTurnPolicy.Apply(new CodingTurnRequest
            {
                PlanMode = planMode,
                CompactWorkingContextFirst = compact,
                ConversationId = ConversationId,
                UserMessage = laneMessage,
                AuthenticatedOriginalUserMessage = isContinuation
                    ? _jobContinuation!.AuthenticatedUserRequest
                    : !ReferenceEquals(laneMessage, message) && laneMessage != message ? message : null,
                Attachments = attachments,
                LaneName = laneName,
                ModelOverride = modelOverride,
                IsContinuation = isContinuation,
                AllowHandOff = allowHandOff,
                RememberModelResponses = !temporary,
                UnattendedAgentTurn = origin?.Unattended == true,
                Metadata = origin?.Metadata
            }, permissionPolicy, origin?.Authority ?? "milevan-app");
            DecisionSessionCoordinator? decisionCoordinator =
                _services.GetService<DecisionSessionCoordinator>();
            long? selectionRevision = null;
            bool decisionPending = true;
            // The producer runs the orchestrator on its own task. It may first let the decision
            // coordinator replace the lane and model, then stamps each event with a sequence
            // number. Any exception completes the channel with that exception, so the consumer's
            // ReadAllAsync rethrows it.
            Task orchestratorTask = Task.Run(async () =>
            {
                using IDisposable? memoryTurnScope = memoryTurn is null ? null : memoryTurns!.Begin(memoryTurn);
                try
                {
                    if (decisionCoordinator is not null)
                    {
                        PreparedModelSelection prepared = await decisionCoordinator.PrepareAsync(
                                ConversationId,
                                message,
                                laneName,
                                modelOverride,
                                orchestrator.Lanes,
                                isContinuation,
                                ct)
                            .ConfigureAwait(false);
                        selectionRevision = prepared.Revision;
                        request = request with
                        {
                            LaneName = prepared.Lane,
                            ModelOverride = prepared.Model
                        };
                        if (prepared.Notice is not null)
                        {
                            AddNotice(NoticeKind.Info, prepared.Notice);
                        }
                    }

                    await foreach (TurnEvent turnEvent in orchestrator.RunAsync(request, ct)
                                       .ConfigureAwait(false))
                    {
                        // The write itself ignores cancellation. Stopping is driven by ct inside
                        // the orchestrator, so a cancelled turn does not strand an event halfway
                        // through the write.
                        await channel.Writer.WriteAsync((Interlocked.Increment(ref _producedEvents), turnEvent), CancellationToken.None).ConfigureAwait(false);
                    }
                    channel.Writer.TryComplete();
                }
                catch (Exception ex) { channel.Writer.TryComplete(ex); }
            }, CancellationToken.None);
            try
            {
                Exception? providerFailure = null;
                try
                {
                    // The consumer reads with CancellationToken.None and ends only when the
                    // producer completes the channel. Each event is applied, mined for
                    // diagnostics, routed to the decision coordinator, persisted unless it is a
                    // high-frequency event, and announced.
                    await foreach ((long eventSequence, TurnEvent evt) in channel.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        Apply(evt, result, eventSequence);
                        CollectDiagnostic(evt, diagnostics);
                        // The same tool is still refused after its recovery turn: record the shape once,
                        // the first time the recovery block appears.
                        if (evt is ToolCallCompleted recovery
                            && recovery.IsError
                            && RepeatedToolCallGuard.IsRecoveryBlock(recovery.Result)
                            && diagnostics.Count(d => d.Kind == TurnDiagnosticKind.ToolError
                                && d.ToolName == recovery.ToolName
                                && RepeatedToolCallGuard.IsRecoveryBlock(d.Message)) == 1)
                        {
                            await SelfImprovementCapture.ToolRecoveryAsync(
                                _services, ConversationId, recovery.ToolName, origin).ConfigureAwait(false);
                        }
                        // Exhaustion without a reassessment request keeps the prior selection.
                        if (evt is SydeTor.Coding.Routing.CodingLanesExhausted exhausted
                            && !exhausted.ReassessModel)
                        {
                            decisionPending = false;
                        }
                        if (decisionCoordinator is not null
                            && evt is SydeTor.Coding.Routing.CodingLaneSelected selected)
                        {
                            // Each lane selection is reported with whether it is a retry, meaning
                            // an attempt number above 1, and the returned revision replaces the
                            // one the producer captured.
                            selectionRevision = await decisionCoordinator.ObserveAsync(
                                    ConversationId,
                                    selectionRevision,
                                    selected.Lane,
                                    selected.Attempt > 1,
                                    ct)
                                .ConfigureAwait(false);
                        }
                        // Streaming deltas and progress ticks are not saved one by one, which
                        // avoids a metadata write per token. The next discrete event or
                        // FinishAsync saves their effect.
                        bool highFrequency = evt is TextChunk or ReasoningChunk or ToolCallInputDelta or CodingTurnProgress;
                        if (!highFrequency)
                        {
                            await PersistAsync().ConfigureAwait(false);
                        }

                        Changed?.Invoke();
                    }
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                }
                catch (Exception ex)
                {
                    providerFailure = ex;
                }
                if (providerFailure is not null)
                {
                    // The turn is cancelled so the orchestrator stops, then the channel is drained
                    // so a producer blocked on a full channel can finish.
                    lock (_gate) _turnCts?.Cancel();
                    // Drain the channel so the producer can finish after the cancellation.
                    try
                    {
                        await foreach (var ignored in channel.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                        {
                        }
                    }
                    catch (Exception)
                    {
                    }

                    _logger.LogError(providerFailure, "Turn failed for {Conversation}", ConversationId);
                    // An error already reported by a TurnErrored or lanes-exhausted event is kept,
                    // and the exception message is used only when none was set.
                    result.Error ??= providerFailure.Message;
                    diagnostics.Add(new TurnDiagnostic(
                        TurnDiagnosticKind.Exception, providerFailure.Message, null, providerFailure, null));
                    AddNotice(NoticeKind.Error, providerFailure.Message, providerFailure.GetType().Name);
                }
            }
            finally
            {
                // The producer must finish before cleanup, so no event is applied after the open
                // cards and streaming entry are closed.
                await orchestratorTask.ConfigureAwait(false);
                // A cancellation that produced no cancelled event or exception is still reported
                // as Stopped.
                if (ct.IsCancellationRequested && !result.Cancelled)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                }
                lock (_gate)
                {
                    _elapsed = DateTime.UtcNow - started;
                    // An entry still streaming is closed and journaled. If it has no duration, it
                    // gets the time since the turn started.
                    if (_streaming is not null) { _streaming.IsStreaming = false; _streaming.Duration = _streaming.Duration ?? DateTime.UtcNow - started; Journal(_streaming); _streaming = null; }
                    foreach (ToolCallEntry tool in _openTools.Values)
                    {
                        tool.State = ToolCallState.Unknown;
                        tool.Result ??= "Outcome unknown: turn ended without a saved result. Inspect the workspace before retrying.";
                        Journal(tool);
                    }
                    _openTools.Clear();
                }
                DeclinePendingQuestions();
                if (checkpoint is not null)
                {
                    await CompleteCheckpointAsync(checkpoint, result).ConfigureAwait(false);
                }

                // Memory capture is scheduled only for a clean, completed, non-incognito turn that
                // carries an authenticated user message.
                if (memoryTurn is { Incognito: false } && memoryTurn.AuthenticatedUserMessage is not null
                    && result.Completed && !result.Cancelled && result.Error is null)
                {
                    _services.GetService<MileVan.Hosting.Memory.MileVanMemoryCapture>()?.Schedule(memoryTurn);
                }
                // Copying the current _planMode means a proposal is offered only if plan mode is
                // still on when the turn ends.
                if (planMode && result.Completed && !result.Cancelled && result.Error is null)
                {
                    lock (_gate)
                    {
                        // A turn that actually ran in plan mode produced a proposal worth approving.
                        _planProposed = _planMode;
                    }
                }
                // A failed selection is reported only for non-cancelled turns that did not
                // complete or ended with an error, and not after lanes were exhausted without a
                // reassessment request.
                if (decisionCoordinator is not null
                    && decisionPending
                    && !result.Cancelled
                    && (!result.Completed || result.Error is not null))
                {
                    try
                    {
                        await decisionCoordinator.MarkFailedAsync(
                                ConversationId,
                                selectionRevision,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Keep the actual turn failure visible rather than replacing it with a
                        // best-effort decision refresh failure.
                        AddNotice(NoticeKind.Info, "Could not save the model reassessment request.");
                    }
                }

                // Stop hooks receive the final outcome, and any messages they return are shown as
                // Info notices.
                IReadOnlyList<string> stopMessages = await MileVanTurnHooks.AfterTurnAsync(
                        _services,
                        ConversationId,
                        result.Completed,
                        result.Cancelled,
                        result.Error)
                    .ConfigureAwait(false);
                foreach (string stopMessage in stopMessages)
                {
                    AddNotice(NoticeKind.Info, stopMessage);
                }
                // Non-persistent self-improvement signal (19c).
                SelfImprovementCapture.AfterTurn(_services, ConversationId, diagnostics, origin, isContinuation ? null : message);
                await FinishAsync(result).ConfigureAwait(false);
            }
        }
        finally
        {
            questionGate?.Dispose();
        }
    }

    /// <summary>Collects improvement-relevant evidence from one stream event (19c).</summary>
    private static void CollectDiagnostic(
        TurnEvent evt,
        List<TurnDiagnostic> diagnostics)
    {
        switch (evt)
        {
            case TurnErrored error:
                diagnostics.Add(new TurnDiagnostic(
                    TurnDiagnosticKind.ErrorText, error.Message, error.Details, null, null));
                break;
            case ToolCallCompleted { IsError: true } tool:
                diagnostics.Add(new TurnDiagnostic(
                    TurnDiagnosticKind.ToolError, tool.Result, null, null, tool.ToolName));
                break;
            case ToolCallStarted started:
                string? decline = SelfImprovementCapture.DeclineReason(started.ToolName, started.Input);
                if (decline is not null)
                {
                    diagnostics.Add(new TurnDiagnostic(TurnDiagnosticKind.Decline, decline, null, null, null));
                }

                break;
        }
    }

    /// <summary>
    /// Returns null when there is no checkpoint service or no resolved workspace, on cancellation,
    /// or on any failure. A failure is logged and the turn goes on without undo.
    /// </summary>
    private async Task<TurnCheckpoint?> BeginCheckpointAsync(CancellationToken ct)
    {
        TurnCheckpointService? checkpoints =
            _services.GetService<TurnCheckpointService>();
        if (checkpoints is null)
        {
            return null;
        }

        try
        {
            CodingWorkspace? workspace;
            // The workspace resolver is taken from a fresh scope, which is disposed once the
            // workspace is resolved.
            using (IServiceScope scope = _services.CreateScope())
            {
                ICodingWorkspaceResolver? resolver = scope.ServiceProvider.GetService<ICodingWorkspaceResolver>();
                workspace = resolver is null
                    ? null
                    : await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
            }

            if (workspace is null)
            {
                return null;
            }

            TurnCheckpointStart start = await checkpoints
                .BeginAsync(workspace.FullRoot, ConversationId, ct)
                .ConfigureAwait(false);
            // A missing checkpoint is announced only when the workspace is a repository and a
            // reason was given. A reason equal to the last one announced is not shown again.
            if (start.Checkpoint is null && !start.NotARepository
                && start.UnavailableReason is { } reason)
            {
                bool announce;
                lock (_gate)
                {
                    announce = _checkpointNotice != reason;
                    _checkpointNotice = reason;
                }

                if (announce)
                {
                    AddNotice(NoticeKind.Info, "This turn cannot be undone: " + reason);
                }
            }

            return start.Checkpoint;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not take the turn checkpoint for {Conversation}.", ConversationId);
            return null;
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so a stopped turn still records its file changes. A turn with
    /// changes gets a TurnChangesEntry and a WorkspaceChanged result before FinishAsync runs.
    /// </summary>
    private async Task CompleteCheckpointAsync(TurnCheckpoint checkpoint, TurnResult result)
    {
        try
        {
            TurnCheckpointService checkpoints =
                _services.GetRequiredService<TurnCheckpointService>();
            TurnCheckpointRecord record = await checkpoints
                .CompleteAsync(checkpoint, CancellationToken.None)
                .ConfigureAwait(false);
            if (record.UnavailableReason is { } reason)
            {
                AddNotice(NoticeKind.Info, "This turn cannot be undone: " + reason);
                return;
            }

            if (record.Changes.Count == 0)
            {
                return;
            }

            result.WorkspaceChanged = true;
            lock (_gate)
            {
                var entry = new TurnChangesEntry
                {
                    CheckpointId = record.CheckpointId,
                    RepositoryRoot = record.RepositoryRoot,
                    Files = record.Changes,
                    HeadMoved = record.HeadMoved
                };
                AddEntry(entry);
                Journal(entry);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the turn checkpoint for {Conversation}.", ConversationId);
        }
    }

    /// <summary>The newest turn that still has an undone state left (the "/undo last" target).</summary>
    public TurnChangesEntry? LastUndoableTurn()
    {
        lock (_gate)
        {
            return _entries.OfType<TurnChangesEntry>().LastOrDefault(e => !e.Undone);
        }
    }

    /// <summary>
    /// Takes no undo flag and runs no busy checks. It only forwards the card's repository root and
    /// checkpoint id to the checkpoint service.
    /// </summary>
    public async Task<TurnUndoResult> PreviewUndoAsync(string entryId, CancellationToken ct = default)
    {
        TurnChangesEntry? entry = FindUndoTarget(entryId);
        if (entry is null)
        {
            return UndoUnavailable("That turn has no recorded file changes.");
        }

        TurnCheckpointService? checkpoints =
            _services.GetService<TurnCheckpointService>();
        if (checkpoints is null)
        {
            return UndoUnavailable("Undo is not available in this host.");
        }

        return await Task.Run(
                () => checkpoints.PreviewUndoAsync(
                    entry.RepositoryRoot, ConversationId, entry.CheckpointId, ct),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses while the runner is closed, running, forking or already undoing, and each refusal
    /// carries its own reason. A cancelled undo clears the flag and rethrows, and any other failure
    /// becomes a Failed outcome.
    /// </summary>
    public async Task<TurnUndoResult> UndoAsync(
        string entryId, TurnUndoConflictMode mode, CancellationToken ct = default)
    {
        TurnChangesEntry? entry = FindUndoTarget(entryId);
        if (entry is null)
        {
            return UndoUnavailable("That turn has no recorded file changes.");
        }

        TurnCheckpointService? checkpoints =
            _services.GetService<TurnCheckpointService>();
        if (checkpoints is null)
        {
            return UndoUnavailable("Undo is not available in this host.");
        }

        lock (_gate)
        {
            if (_disposed) return UndoUnavailable("This session is closed.");
            if (_running) return UndoUnavailable("Stop the current turn before undoing file changes.");
            if (_forking) return UndoUnavailable("Wait for the conversation fork to finish before undoing file changes.");
            if (_undoing) return UndoUnavailable("An undo is already running.");
            _undoing = true;
        }

        TurnUndoResult outcome;
        try
        {
            outcome = await Task.Run(
                    () => checkpoints.UndoAsync(
                        entry.RepositoryRoot, ConversationId, entry.CheckpointId, mode, ct),
                    ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_gate) _undoing = false;
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Undo failed for {Conversation}.", ConversationId);
            outcome = new TurnUndoResult { Status = TurnUndoStatus.Failed, Summary = "Undo failed: " + ex.Message };
        }

        lock (_gate)
        {
            _undoing = false;
            if (outcome.Status is TurnUndoStatus.Completed or TurnUndoStatus.Partial
                && outcome.Kept.Count == 0)
            {
                // Only a full outcome consumes the card; a retry (or unlock) must stay available while
                // paths are still deferred.
                entry.Undone = true;
                Journal(entry);
            }

            // A Conflicted outcome adds no notice here; the returned result carries it. Failures
            // become Error notices, and other outcomes become Info notices with the per-path
            // details.
            if (outcome.Status != TurnUndoStatus.Conflicted)
            {
                AddNoticeUnlocked(
                    outcome.Status == TurnUndoStatus.Failed ? NoticeKind.Error : NoticeKind.Info,
                    outcome.Summary, UndoDetails(outcome));
            }
        }

        Changed?.Invoke();
        // Queued work that was held by the undo flag can start now.
        StartNextQueued();
        return outcome;
    }

    private TurnChangesEntry? FindUndoTarget(string entryId)
    {
        lock (_gate)
        {
            return _entries.OfType<TurnChangesEntry>().FirstOrDefault(e => e.Id == entryId);
        }
    }

    private static TurnUndoResult UndoUnavailable(string summary) =>
        new() { Status = TurnUndoStatus.Unavailable, Summary = summary };

    /// <summary>
    /// The notice's expandable body: exactly what the undo did to each path (which paths were
    /// restored, deleted, or deliberately left alone), and where the replaced content is saved.
    /// </summary>
    public static string? UndoDetails(TurnUndoResult outcome)
    {
        var text = new System.Text.StringBuilder();
        void Section(string title, IReadOnlyList<string> paths)
        {
            if (paths.Count == 0)
            {
                return;
            }

            if (text.Length > 0) text.Append('\n');
            text.Append(title).Append(":\n");
            foreach (string path in paths)
            {
                text.Append("  ").Append(path).Append('\n');
            }
        }

        Section("Restored", outcome.Restored);
        Section("Deleted (created by the turn)", outcome.Deleted);
        Section("Left as they are", outcome.Kept);
        if (outcome.BackupRef is { } backup)
        {
            text.Append($"\nThe replaced content is saved in git as {backup} (git checkout {backup} -- <path> brings a file back).");
        }

        return text.Length == 0 ? null : text.ToString().TrimEnd();
    }

    /// <summary>
    /// Without a SecretIntake service the text passes through unchanged. Otherwise the scrubbed
    /// text is returned, and any message from the intake is shown as a Secret notice.
    /// </summary>
    private async Task<string> IntakeSecretsAsync(string text, CancellationToken ct, bool overwriteExisting = true)
    {
        if (_secrets is null) return text;
        SecretIntakeOutcome outcome = await _secrets.ScrubAsync(text, ct, overwriteExisting).ConfigureAwait(false);
        if (outcome.Message is not null) AddNotice(NoticeKind.Secret, outcome.Message);
        return outcome.Text;
    }

    /// <summary>
    /// The default sequence, long.MaxValue, is above any clear watermark, so calls without a
    /// sequence are applied as live events.
    /// </summary>
    private void Apply(TurnEvent evt, TurnResult result, long sequence = long.MaxValue)
    {
        lock (_gate)
        {
            _applyingClearedEvent = sequence <= _clearedThroughEvent;
            try
            {
                ApplyUnlocked(evt, result);
            }
            finally
            {
                // A cleared event may have created an assistant entry that never became live.
                // Dropping it makes the next live chunk start a new, visible entry.
                if (_applyingClearedEvent && _streaming is not null && !_live.Contains(_streaming))
                {
                    _streaming = null;
                }
                _applyingClearedEvent = false;
            }
        }
    }

    /// <summary>
    /// Must run under _gate. It turns one orchestrator event into transcript entries, job counters
    /// and TurnResult fields.
    /// </summary>
    private void ApplyUnlocked(TurnEvent evt, TurnResult result)
    {
        switch (evt)
        {
            case CodingLaneSelected lane:
                // A new lane attempt starts the result over, so a failure or answer from an
                // earlier lane does not carry into the next one.
                result.Completed = false;
                result.Error = null;
                result.FinalText = null;
                _acceptance = null;
                ActiveLane = lane.Lane.Name;
                ActiveModel = lane.Lane.Model;
                result.LanesUsed.Add(lane.Lane.Name);
                // The first attempt shows the lane label and route, and later attempts read as a
                // continuation on that lane.
                AddNoticeUnlocked(
                    NoticeKind.LaneSelected,
                    lane.Attempt == 1
                        ? lane.Lane.SelectionLabel + " (" + lane.Lane.Route + ")"
                        : $"Continuing on {lane.Lane.SelectionLabel} ({lane.Lane.Route})");
                CloseStreaming();
                break;
            case CodingLaneNotice notice:
                AddNoticeUnlocked(NoticeKind.Info, notice.Lane + ": " + notice.Message, notice.Details);
                break;
            case CodingLaneSkipped skipped:
                AddNoticeUnlocked(NoticeKind.Info, "Skipping " + skipped.Lane.SelectionLabel + ": " + skipped.Reason);
                break;
            case CodingLaneHandOff handOff:
                AddNoticeUnlocked(NoticeKind.HandOff, $"Switching from {handOff.From.SelectionLabel} to {handOff.To.SelectionLabel}.", handOff.Reason);
                CloseStreaming();
                break;
            case CodingLanesExhausted exhausted:
                result.Error = exhausted.Reason;
                AddNoticeUnlocked(NoticeKind.LanesExhausted, exhausted.Reason);
                break;
            // Text and reasoning go to the current streaming entry, which is created on first use.
            case TextChunk chunk:
                Streaming().AppendText(chunk.Delta);
                break;
            case ReasoningChunk chunk:
                // Hosted-provider reasoning-summary deltas land here as their own transcript section.
                Streaming().AppendReasoning(chunk.Delta);
                break;
            case ToolCallStarted tool:
                {
                    // Closing the stream after adding the card means text that follows appears in
                    // a new assistant entry below the card.
                    var card = new ToolCallEntry { ToolCallId = tool.ToolCallId, ToolName = tool.ToolName, InputJson = tool.Input.ToJsonString() };
                    _openTools[tool.ToolCallId] = card;
                    AddEntry(card);
                    CloseStreaming();
                    result.ToolCalls++;
                    // The card goes to storage when it finishes.
                }
                break;
            case ToolCallInputDelta delta:
                if (_openTools.TryGetValue(delta.ToolCallId, out ToolCallEntry? openTool))
                {
                    openTool.InputJson += delta.JsonFragment;
                    // Saved with the completed card.
                }
                break;
            case ToolCallCompleted tool:
                _completedToolCalls++;
                // A completion without a matching start still gets a card, created at this point.
                if (!_openTools.Remove(tool.ToolCallId, out ToolCallEntry? card))
                {
                    card = new ToolCallEntry { ToolCallId = tool.ToolCallId, ToolName = tool.ToolName };
                    AddEntry(card);
                }
                card.Result = tool.Result; card.Elapsed = tool.Elapsed;
                card.State = tool.IsError ? ToolCallState.Error : ToolCallState.Completed;
                Journal(card);
                // Only a successful call to one of the orchestrator's mutating tool ids flags the
                // workspace as changed.
                if (SydeTor.Coding.Routing.CodingTurnOrchestrator.MutatingToolIds.Contains(tool.ToolName) && !tool.IsError) result.WorkspaceChanged = true;
                break;
            case CodingAcceptanceEvaluated evaluated:
                _acceptance = evaluated.Result;
                // The details list every check as "name: PASS" or "name: FAIL" followed by its
                // evidence, with a blank line between checks.
                AddNoticeUnlocked(evaluated.Result.Status == CodingAcceptanceStatus.Failed ? NoticeKind.Error : NoticeKind.Info, evaluated.Result.Summary, string.Join("\n\n", evaluated.Result.Checks.Select(check => $"{check.Name}: {(check.Passed ? "PASS" : "FAIL")}\n{check.Evidence}")));
                break;
            case CodingTurnProgress progress:
                // A progress tick without a token count keeps the previous count.
                _elapsed = progress.Elapsed; _reportedTokens = progress.ReportedTokens ?? _reportedTokens; _phase = progress.Phase;
                break;
            case TurnUsageReported usage:
                // Usage adds up across events. For example, null plus 100 input and 50 output
                // gives 150, and a later 20 plus 10 gives 180. Cost is summed only when reported.
                _reportedTokens = (_reportedTokens ?? 0) + usage.InputTokens + usage.OutputTokens;
                if (usage.CostUsd is { } cost)
                {
                    _reportedCost = (_reportedCost ?? 0m) + cost;
                }

                break;
            case WorkingContextCompactionStarted started:
                AddNoticeUnlocked(
                    NoticeKind.Compaction,
                    started.Reason == WorkingContextCompactionReason.Requested
                        ? "Compacting the conversation context as you asked..."
                        : "Compacting conversation context...");
                // The PreCompact hook runs in the background, so slow hook handlers do not delay
                // the event loop.
                RunHookInBackground(() => MileVanTurnHooks.PreCompactAsync(
                    _services,
                    ConversationId,
                    started.Reason.ToString()));
                break;
            // Only a compaction the user requested reports its completion. An automatic
            // compaction's completion matches no case and adds no notice.
            case WorkingContextCompactionCompleted completed when completed.Reason == WorkingContextCompactionReason.Requested:
                AddNoticeUnlocked(
                    NoticeKind.Compaction,
                    completed.Applied
                        ? $"Context compacted: {completed.OriginalCharacters:N0} → {completed.CompactedCharacters:N0} characters of working history."
                        : "Nothing to compact yet: the conversation is still short enough to send in full.");
                break;
            case TurnCompleted completed:
                AssistantEntry assistant = Streaming();
                // Buffered providers deliver the whole answer only here: don't show it twice when
                // the text already streamed, but never come up empty either.
                if (completed.ReplacesStreamedText || assistant.Text.Length == 0)
                {
                    assistant.ReplaceText(completed.FinalText);
                }

                assistant.IsStreaming = false; assistant.Duration = completed.Duration; assistant.LaneName = ActiveLane;
                Journal(assistant);
                result.FinalText = completed.FinalText; result.Completed = true; _streaming = null;
                break;
            case TurnErrored error:
                // The error is recorded on the result and shown, and any text streamed so far is
                // closed as its own entry.
                result.Error = error.Message; AddNoticeUnlocked(NoticeKind.Error, error.Message, error.Details); CloseStreaming();
                break;
            case TurnAbandoned abandoned:
                result.Cancelled = true; AddNoticeUnlocked(NoticeKind.Cancelled, abandoned.Reason);
                break;
        }
    }

    /// <summary>
    /// An empty entry is closed but not journaled. It stays in the in-memory transcript until the
    /// next reset.
    /// </summary>
    private void CloseStreaming()
    {
        if (_streaming is null) return;
        _streaming.IsStreaming = false;
        if (_streaming.Text.Length > 0 || _streaming.Reasoning.Length > 0) Journal(_streaming);
        _streaming = null;
    }
    /// <summary>
    /// The new entry is stamped with the lane active when it was created.
    /// </summary>
    private AssistantEntry Streaming()
    {
        if (_streaming is null) { _streaming = new AssistantEntry { LaneName = ActiveLane }; AddEntry(_streaming); }
        return _streaming;
    }

    private void OnPermissionRequested(PendingPermissionRequest request)
    {
        // Requests stamped with another session belong to a different chat; unstamped requests are shown here.
        if (!string.IsNullOrEmpty(request.SessionId)
            && request.SessionId != ConversationId) return;
        lock (_gate)
        {
            AddEntry(new PermissionEntry
            {
                RequestId = request.RequestId,
                Title = request.SkillName + " / " + request.FunctionName,
                Permissions = request.Permissions,
                SkillName = request.SkillName,
                FunctionName = request.FunctionName,
                Levels = request.PermissionLevels
            });
        }
        Changed?.Invoke();
        // The notification hook runs in the background, so a slow hook does not delay showing the
        // approval card.
        RunHookInBackground(() => MileVanTurnHooks.NotificationAsync(
            _services,
            ConversationId,
            "permission",
            request.SkillName + " / " + request.FunctionName + " is waiting for your approval."));
    }

    private void AddNotice(NoticeKind kind, string text, string? details = null)
    {
        lock (_gate) AddNoticeUnlocked(kind, text, details);
    }

    private void AddNoticeUnlocked(NoticeKind kind, string text, string? details = null)
    {
        var notice = new NoticeEntry { Kind = kind, Text = text, Details = details };
        AddEntry(notice);
        Journal(notice);
    }

    /// <summary>
    /// During a cleared event the entry is left out of both the transcript and the live set, so
    /// Journal skips it too.
    /// </summary>
    private void AddEntry(TranscriptEntry entry)
    {
        if (_applyingClearedEvent) return;
        _entries.Add(entry); _live.Add(entry);
    }
    /// <summary>
    /// Rebuilds both collections through AddEntry, so the live set matches the new transcript.
    /// </summary>
    private void ResetEntries(IEnumerable<TranscriptEntry> entries)
    {
        _entries.Clear(); _live.Clear();
        foreach (TranscriptEntry entry in entries) AddEntry(entry);
    }

    /// <summary>
    /// One background writer runs the journal's synchronous file I/O, strictly in order, without
    /// holding the conversation lock: a slow disk must not stall a bounded event channel (13b).
    /// Callers capture their snapshot under the lock and then yield for the write.
    /// </summary>
    private void EnqueueJournal(Func<Task> write, string what)
    {
        if (_journal is null) return;
        lock (_journalChainGate)
        {
            _journalTail = _journalTail.ContinueWith(
                async _ =>
                {
                    try { await write().ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not journal {What} for {Conversation}.", what, ConversationId);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>The tail of the journal chain: completes once everything enqueued before it is written.</summary>
    private Task DrainJournalAsync() { lock (_journalChainGate) return _journalTail; }

    /// <summary>
    /// Completes the queued presentation-journal writes. The private journal chain completes in enqueue
    /// order, so its completion is the barrier.
    /// </summary>
    public Task FlushJournalAsync() => DrainJournalAsync();

    /// <summary>
    /// Copies this chat into a new chat and returns its workspace metadata. The fork gate excludes
    /// send/clear/undo for the duration of the copy (16c).
    /// </summary>
    public async Task<WorkspaceSessionInfo> ForkAsync(
        CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_disposed || _running || _undoing || _forking || _clearing)
            {
                throw new InvalidOperationException(
                    "Wait for the current operation to finish before forking.");
            }

            _forking = true;
        }

        try
        {
            return await Task.Run(async () =>
            {
                await FlushJournalAsync().ConfigureAwait(false);
                return await _services.GetRequiredService<ConversationForkService>()
                    .ForkAsync(ConversationId, ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate) _forking = false;
            // Anything queued while the fork held the gate (prompts, steers) runs now.
            StartNextQueued();
        }
    }

    /// <summary>
    /// Text without '@' skips all I/O. Otherwise the root comes from the conversation's workspace,
    /// or from CodingOptions.RepositoryRoot when no workspace resolves, and the expansion runs on
    /// the thread pool.
    /// </summary>
    private async Task<FileMentionExpansion> ExpandFileMentionsAsync(string laneMessage, CancellationToken ct)
    {
        if (!laneMessage.Contains('@'))
        {
            return new FileMentionExpansion(laneMessage, Array.Empty<FileMention>(), Array.Empty<string>());
        }

        try
        {
            string? root = null;
            ICodingWorkspaceResolver? resolver = _services.GetService<ICodingWorkspaceResolver>();
            if (resolver is not null)
            {
                CodingWorkspace? workspace = await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
                root = workspace?.FullRoot;
            }

            root ??= _services.GetService<Microsoft.Extensions.Options.IOptions<CodingOptions>>()
                ?.Value.RepositoryRoot;
            return await Task.Run(() => FileMentions.Expand(laneMessage, root), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Attachment reading is a best-effort enhancement, never a reason to fail the turn.
            _logger.LogWarning(ex, "Could not expand @file mentions for {Conversation}.", ConversationId);
            return new FileMentionExpansion(laneMessage, Array.Empty<FileMention>(), Array.Empty<string>());
        }
    }

    /// <summary>
    /// Serializes the entry now, while the caller holds _gate, so the queued write records the
    /// entry's state at this moment even if it changes before the disk catches up.
    /// </summary>
    private void Journal(TranscriptEntry entry)
    {
        if (_journal is null || !_live.Contains(entry)) return;
        string line = FileTranscriptJournal.Serialize(entry);
        EnqueueJournal(() => { _journal.AppendLines(ConversationId, [line]); return Task.CompletedTask; }, "a transcript entry");
    }

    /// <summary>
    /// Enqueues every entry of a range as one write. The relative order of the synchronous appends
    /// around it is the enqueue order, and the background chain preserves it.
    /// </summary>
    private void JournalRange(IReadOnlyList<TranscriptEntry> entries)
    {
        // A single append keeps the range contiguous in the journal.
        if (_journal is null || entries.Count == 0) return;
        var lines = entries.Select(FileTranscriptJournal.Serialize).ToList();
        EnqueueJournal(() => { _journal.AppendLines(ConversationId, lines); return Task.CompletedTask; }, $"{lines.Count} transcript entries");
    }

    /// <summary>
    /// Snapshots the job state under _gate and saves it on the thread pool. Entries are embedded
    /// only when no journal exists, and failures propagate so each caller can decide whether to
    /// pause or roll back.
    /// </summary>
    private async Task PersistAsync()
    {
        if (_jobs is null) return;
        await _journalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ConversationJob snapshot;
            lock (_gate)
            {
                snapshot = new ConversationJob
                {
                    // Metadata only: the presentation journal is the transcript of record (13b/19a).
                    // A journal-capable host never embeds restart copies.
                    State = _jobState,
                    Request = _jobRequest,
                    Continuation = _jobContinuation,
                    Attachments = _jobAttachments,
                    StartedUtc = _jobStarted,
                    ActiveLane = ActiveLane,
                    ActiveModel = ActiveModel,
                    QueuePaused = _queuePaused,
                    Queue = _queue.ToArray(),
                    Elapsed = _elapsed,
                    CompletedToolCalls = _completedToolCalls,
                    ReportedTokens = _reportedTokens,
                    ReportedCostUsd = _reportedCost,
                    Acceptance = _acceptance,
                    Entries = _journal is null
                        ? _entries.Select(SavedTranscriptEntry.From).OfType<SavedTranscriptEntry>().ToArray()
                        : []
                };
            }
            await Task.Run(() => _jobs.Save(ConversationId, snapshot)).ConfigureAwait(false);
        }
        finally { _journalGate.Release(); }
    }

    /// <summary>
    /// Used at turn end, where a save failure must not stop FinishAsync. The failure pauses the
    /// queue and is shown as an Error notice.
    /// </summary>
    private async Task PersistSafelyAsync()
    {
        try { await PersistAsync().ConfigureAwait(false); }
        catch (Exception)
        {
            lock (_gate) _queuePaused = true;
            _logger.LogWarning("Could not save job journal for {Conversation}.", ConversationId);
            AddNotice(NoticeKind.Error, "Could not save the job journal. Queued work is paused; check the data folder before continuing.");
        }
    }

    /// <summary>
    /// Safe to call more than once. Only the first call owns the SessionEnd hook, while
    /// cancellation, unsubscription and declining pending questions repeat harmlessly on later
    /// calls.
    /// </summary>
    public void Dispose()
    {
        bool owns;
        lock (_gate)
        {
            owns = !_disposed;
            _disposed = true;
            _turnCts?.Cancel();
        }

        _brokerSubscription?.Dispose();
        _questionSubscription?.Dispose();
        DeclinePendingQuestions();
        if (_plans is not null)
        {
            _plans.Changed -= OnPlanChanged;
        }

        if (owns)
        {
            // Observed exactly once per runner (23b/12c); disposal never waits for hook handlers, and a
            // workspace unload cannot touch this runner afterwards.
            _sessionEnd = Task.Run(() => MileVanTurnHooks.SessionEndAsync(_services, ConversationId, "closed"));
        }
    }

    /// <summary>
    /// Waits for the active turn to finish its cleanup, then disposes the token source. It gives
    /// the journal chain 5 seconds and the SessionEnd hook 3 seconds, logging or ignoring timeouts.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        Task? active;
        lock (_gate) active = _turnTask;
        // The turn's FinishAsync still runs, but StartNextQueued returns immediately because the
        // runner is disposed.
        if (active is not null) await active.ConfigureAwait(false);
        lock (_gate) { _turnCts?.Dispose(); _turnCts = null; }
        // Drain the background journal so a short-lived host cannot drop the tail of the log.
        try { await DrainJournalAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "Presentation-journal writes for {Conversation} did not finish before disposal.", ConversationId); }
        Task? ending = _sessionEnd;
        if (ending is not null)
        {
            try { await ending.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch (Exception) { /* Best effort; hook processes are timeout/cancel protected. */ }
        }
    }

    /// <summary>
    /// A queued prompt and the settings it starts with. Each new instance gets a fresh id, and
    /// `with` copies keep the original id, so queue edits can find the item again.
    /// </summary>
    public sealed record QueuedTurn(string Text, string Lane, bool RequireApproval, bool? AllowHandOff)
    {
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        public string? ModelOverride { get; init; }

        public bool IsSteering { get; init; }

        public string? OriginalTask { get; init; }

        public CodingContinuationContext? Continuation { get; init; }

        public IReadOnlyList<CodingAttachment> Attachments { get; init; } = Array.Empty<CodingAttachment>();

        public string? PermissionMode { get; init; }

        /// <summary>
        /// Derived and not serialized. A parseable PermissionMode name wins; otherwise
        /// RequireApproval true maps to Default and false to BypassPermissions. For example, a
        /// missing name with RequireApproval false yields BypassPermissions.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public CodingPermissionMode Mode =>
            CodingPermissionPolicy.TryParse(PermissionMode, out CodingPermissionMode parsed)
                ? parsed
                : RequireApproval ? CodingPermissionMode.Default : CodingPermissionMode.BypassPermissions;
    }
}

/*
 * Keeps the conversation transcript and its goal state in step for one runner. Permission
 * requests, notices and side-by-side comparisons become transcript entries added under _gate;
 * journal writes then go onto a single task chain that runs them one at a time in the order they
 * were queued. Forking and export enter the optional RuntimeWork admission and check runner state
 * under _gate before doing slow work on the thread pool, and forking waits for that chain to drain
 * first. Goal members read the cached _goal under _gate and start or resume goal turns through
 * TrySendCore. The repair and email continuations capture _stopGeneration before awaiting and
 * check it again afterwards, so a stop that arrives in between wins.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Improvement;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Files;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.TaskControl;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

/// <summary>Drives one conversation's turns on a background channel — turns complete even when the
/// client disconnects — and broadcasts transcript changes to subscribed clients.</summary>
public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Null whenever no edit activity is in progress.
    /// </summary>
    private string? _editorEditRunId => _editActivity?.Id;

    /// <summary>The Hub attempt understood by both its delegate and the review coordinator.</summary>
    private string? ControlledActiveRunId =>
        !_running ? null :
        _editorEditRunId ?? LastRouteSwitchTurnId;

    /// <summary>
    /// Turns a permission prompt into a transcript entry for this conversation. It then raises
    /// Changed and sends a notification hook in the background, so the prompt is both shown and
    /// announced.
    /// </summary>
    private void OnPermissionRequested(PendingPermissionRequest request)
    {
        // A request with a null or empty session id is accepted by every runner; only one naming a
        // different conversation is ignored.
        if (!string.IsNullOrEmpty(request.SessionId) &&
            request.SessionId != ConversationId)
        {
            return;
        }

        lock (_gate)
        {
            // The title joins the skill and function names with " / ", and the same text is used
            // in the notification message.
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

        // Raised after the lock is released, so subscriber code never runs while _gate is held.
        Changed?.Invoke();
        RunHookInBackground(() =>
            MileVanTurnHooks.NotificationAsync(
                _services,
                ConversationId,
                "permission",
                request.SkillName + " / " + request.FunctionName + " is waiting for your approval."));
    }

    /// <summary>
    /// Locking wrapper; code that already holds _gate calls AddNoticeUnlocked directly.
    /// </summary>
    private void AddNotice(NoticeKind kind, string text, string? details = null)
    { lock (_gate) AddNoticeUnlocked(kind, text, details); }

    /// <summary>
    /// Inserts or updates a comparison entry keyed by "sbs-" plus the record id. For a record with
    /// id 42 the entry id is "sbs-42"; a later call with id 42 replaces Comparison on the existing
    /// entry and journals it again instead of adding a second entry.
    /// </summary>
    public void RecordSideBySideComparison(SideBySideComparisonRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var entryId = "sbs-" + record.Id;
        lock (_gate)
        {
            // Once disposed, the record is ignored and Changed is not raised.
            if (_disposed) { return; }
            var live = _entries.OfType<SideBySideComparisonEntry>()
                .FirstOrDefault(entry => string.Equals(entry.Id, entryId, StringComparison.Ordinal));
            if (live is not null)
            {
                live.Comparison = record;
                Journal(live);
            }
            else
            {
                var entry = new SideBySideComparisonEntry
                {
                    Id = entryId,
                    AtUtc = record.StartedUtc.UtcDateTime,
                    Comparison = record
                };
                AddEntry(entry);
                Journal(entry);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Caller must hold _gate. The notice is journaled straight after it is added, so it is still
    /// in _live when Journal checks.
    /// </summary>
    private void AddNoticeUnlocked(NoticeKind kind, string text, string? details = null)
    {
        var notice = new NoticeEntry { Kind = kind, Text = text, Details = details };
        AddEntry(notice);
        Journal(notice);
    }

    /// <summary>The single point an entry joins BOTH tracked lists — live runner state and the
    /// durability set — so <see cref="Journal"/>'s invariant holds by construction.</summary>
    private void AddEntry(TranscriptEntry entry)
    {
        // While a cleared event is being applied, new entries join neither list, so Journal also
        // skips them because they are not in _live.
        if (_applyingClearedEvent)
        {
            return;
        }
        _entries.Add(entry);
        _live.Add(entry);
    }

    /// <summary>
    /// Replaces the whole transcript through AddEntry, so the same cleared-event rule applies. It
    /// writes nothing to the journal itself.
    /// </summary>
    private void ResetEntries(IEnumerable<TranscriptEntry> entries)
    {
        _entries.Clear();
        _live.Clear();
        foreach (var entry in entries)
        {
            AddEntry(entry);
        }
    }

    /// <summary>
    /// Adds a write to the end of _journalTail so writes run one at a time in the order queued.
    /// Every failure is logged and swallowed, so the chain never faults and later writes still run.
    /// </summary>
    private void EnqueueJournal(Func<Task> write, string what)
    {
        if (_journal is null) { return; }
        lock (_journalChainGate)
        {
            // TaskContinuationOptions.None together with CancellationToken.None means the
            // continuation runs whatever state the previous task ended in. Unwrap makes the tail
            // finish only when the async write has finished, not when it has merely started.
            _journalTail = _journalTail.ContinueWith(
                async _ =>
                {
                    try
                    {
                        // Holds the BindTaskOwner scope for the whole write and releases it when
                        // the write ends or throws.
                        using var owner = BindTaskOwner();
                        await write().ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogWarning(
                            exception,
                            "Could not journal {What} for {Conversation}.",
                            what,
                            ConversationId);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Returns the tail as it is at this moment; writes queued after this call are not awaited.
    /// </summary>
    private Task DrainJournalAsync()
    {
        lock (_journalChainGate) { return _journalTail; }
    }

    public Task FlushJournalAsync() => DrainJournalAsync();

    /// <summary>
    /// Begin a new task from the same timeline without changing this one.
    /// </summary>
    public async Task<WorkspaceSessionInfo> ForkAsync(
        CancellationToken ct = default)
    {
        // Order matters here. Bind the owner, enter RuntimeWork admission when present, claim
        // _forking under _gate, then do the fork on the thread pool.
        using var owner = BindTaskOwner();
        using var admission = RuntimeWork is null
            ? null
            : await RuntimeWork.EnterAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            // Forking is refused until the saved history has been opened.
            if (AwaitingSavedHistory)
            {
                throw new InvalidOperationException(
                    "Open the saved task before forking it.");
            }

            // A fork is one of the exclusive operations; it is refused while a turn, undo, other
            // fork or clear is in progress, or after disposal.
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
                // Finishes the journal writes queued so far before the fork service is called with
                // this conversation id.
                await FlushJournalAsync().ConfigureAwait(false);

                return await _services
                    .GetRequiredService<ConversationForkService>()
                    .ForkAsync(ConversationId, ct)
                    .ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the fork throws or is cancelled, then StartNextQueued is called once
            // the flag is clear.
            lock (_gate) { _forking = false; }
            StartNextQueued();
        }
    }

    /// <summary>Journal one transcript entry. Only entries still live in <c>_entries</c> are
    /// durable — a bulk transcript replacement (clear, rewind, edit, resume) retires the rest,
    /// and those writes must not be resurrected as rows.</summary>
    private void Journal(TranscriptEntry entry)
    {
        // Writes are skipped when there is no journal or when the entry has been retired from
        // _live by a bulk replacement.
        if (_journal is null || !_live.Contains(entry))
        {
            return;
        }

        // An entry that cannot be serialized is logged by TrySerialize and dropped; nothing is
        // queued for it.
        if (!TrySerialize(entry, out var line))
        {
            return;
        }

        EnqueueJournal(() =>
        {
            _journal.AppendLines(ConversationId, [line]);
            return Task.CompletedTask;
        }, "a transcript entry");
    }

    /// <summary>Journal a batch of entries with one file open (the hybrid batch replay).</summary>
    private void JournalRange(IReadOnlyList<TranscriptEntry> entries)
    {
        // Unlike Journal, this does not check _live membership. Every entry that serializes goes
        // into a single AppendLines call.
        if (_journal is null || entries.Count == 0)
        {
            return;
        }

        var lines = new List<string>(entries.Count);
        foreach (var entry in entries)
        {
            if (TrySerialize(entry, out var line))
            {
                lines.Add(line);
            }
        }

        // If all entries fail to serialize, nothing is queued. For 5 entries with one failure, 4
        // lines are appended.
        if (lines.Count == 0)
        {
            return;
        }

        EnqueueJournal(() =>
        {
            _journal.AppendLines(ConversationId, lines);
            return Task.CompletedTask;
        }, $"{lines.Count} transcript entries");
    }

    /// <summary>
    /// Serialization errors are caught here so a bad entry never stops journaling of the others; on
    /// failure line is the empty string and the result is false.
    /// </summary>
    private bool TrySerialize(TranscriptEntry entry, out string line)
    {
        try
        {
            line = FileTranscriptJournal.Serialize(entry);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Could not journal a transcript entry for {Conversation}.",
                ConversationId);
            line = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// This is background persistence; a completed model turn must not throw
    /// because the metadata file is temporarily locked.
    /// </summary>
    private async Task<bool> PersistSafelyAsync()
    {
        // On failure this does not rethrow. It pauses the queue, logs, adds an error notice and
        // returns false.
        try
        {
            await PersistAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            // Set under _gate, because the queue flag is shared runner state.
            lock (_gate) { _queuePaused = true; }
            _logger.LogWarning(
                "Could not save job journal for {Conversation}.",
                ConversationId);
            // AddNotice takes _gate itself, so it is called after the lock above has been
            // released.
            AddNotice(
                NoticeKind.Error,
                "Could not save the job journal. Queued work is paused; check the data folder before continuing.");
            return false;
        }
    }

    /// <summary>
    /// Cancelled in Dispose; the token below is handed to work that must end with the runner.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Cancelled once the runner is disposed, so work started for it (a change review) ends with it.</summary>
    public CancellationToken CancellationToken => _lifetime.Token;

    /// <summary>
    /// Only the first call does anything, because _disposed is checked and set under _gate. The
    /// teardown steps after the lock run once.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) { return; }
            _disposed = true;
            // The turn token is cancelled only while the completion is uncommitted.
            if (!_completionCommitted)
            {
                // A committed turn has entered local cleanup and must finish;
                // only a live provider attempt is cancelled.
                _turnCts?.Cancel();
            }
        }
        _commands?.Close();
        _lifetime.Cancel();
        _brokerSubscription?.Dispose();
        _questionSubscription?.Dispose();
        DeclinePendingQuestions();
        if (_plans is not null)
        {
            _plans.Changed -= OnPlanChanged;
        }
        _runAdmission.Available -= OnRunAdmissionAvailable;
        // The session-end hook runs only when there is no task owner, no opened hook session is
        // required and the editor runtime is not being replaced. Its task is kept in _sessionEnd.
        if (_taskOwner is null && !RequireOpenedHookSession && !_replacingEditorRuntime)
        {
            _sessionEnd = Task.Run(() =>
                MileVanTurnHooks.SessionEndAsync(
                    _services, ConversationId, "closed"));
        }
        // The remaining teardown is fire-and-forget here; DisposeAsync waits on _closed rather
        // than on this task.
        _ = DisposeCoreAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // On a repeat call Dispose returns at once, but this still awaits _closed.
        Dispose();
        await _closed.Task.ConfigureAwait(false);
    }

    /// <summary>Resolve the live debugger for one checkout and attempt with a
    /// synchronous guard.</summary>
    internal TaskDebuggerAccess? ResolveDebugger(string checkout)
    {
        // Access is given only while the runner is live and running, and only when the debugger
        // owner's checkout matches and its owner generation equals the current task owner's
        // generation. A binding left over from an earlier owner therefore resolves to null.
        lock (_gate)
        {
            var owner = _debuggerOwner;
            return _disposed || !_running || owner is null ||
                   owner.Binding.Checkout != checkout ||
                   owner.Binding.OwnerGeneration !=
                       _taskOwner?.Generation
                ? null
                : new TaskDebuggerAccess(owner.Binding, owner.Debugger);
        }
    }

    /// <summary>Export the conversation; may be dispatched while a goal/turn
    /// owns the runner because a fresh read access only snapshots journal data.</summary>
    public Task<string?> ExportTranscriptAsync(
        string? requestedPath,
        CancellationToken ct = default) =>
        Task.Run(async () =>
        {
            // Runs on the thread pool after entering RuntimeWork admission when present. Under
            // _gate it only checks disposal, so it does not wait for a running turn.
            using var admission = RuntimeWork is null
                ? null
                : await RuntimeWork.EnterAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed)
                {
                    throw new InvalidOperationException(
                        "Open the session before exporting its transcript.");
                }
            }

            // Both the session catalog and the agent session store are required; if either service
            // is missing, export is refused.
            var sessions = _services.GetService<WorkspaceSessionCatalog>();
            var store = _services.GetService<IAgentSessionStore>();
            if (sessions is null || store is null)
            {
                throw new InvalidOperationException(
                    "Export is unavailable in this session's runtime.");
            }

            var data = _services.GetService<MileVanDataPaths>();
            // Without MileVanDataPaths the directory is null and SessionTranscriptExport receives
            // no default folder. Otherwise it uses the "exports" folder under the data root.
            var exportDirectory = data is null
                ? null
                : Path.Combine(data.RootDirectory, "exports");
            // Returns the written path, or null when the writer returns no result.
            return (await SessionTranscriptExport.WriteAsync(
                sessions,
                store,
                ConversationId,
                requestedPath,
                exportDirectory,
                ResolveSessionWorkspaceAsync,
                ct).ConfigureAwait(false))?.Path;
        }, ct);

    /// <summary>The conversation's current goal, or null. Reload with <see cref="LoadGoalAsync"/>
    /// only when a write may have changed it out-of-band — the runner's own setters keep the
    /// cache coherent because they persist through the coordinator this instance still holds.</summary>
    public SydeTor.Agent.Continual.ContinualObjectiveSnapshot? Goal
    { get { lock (_gate) { return _goal; } } private set { lock (_gate) { _goal = value; } } }

    /// Liveness for the durable task page. Deliberately local and synchronous:
    /// it never awaits the worker-owned goal mutation gate. A running runner owns
    /// a non-ended goal for the complete turn lifetime.
    public bool IsGoalRunning { get { lock (_gate) { return _running && _runningGoal; } } }

    /// Task-owned continuation identity. A hidden live editor/controller turn has
    /// no objective and must not suppress ordinary intent reconciliation.
    public bool IsGoalJob
    {
        get
        {
            // True only when the job is a goal and no edit activity is live.
            lock (_gate) { return _editActivity is null && _jobIsGoal; }
        }
    }

    /// <summary>True when the conversation's goal isn't in a terminal state;
    /// terminal ones read as absent so /goal starts a new one.</summary>
    public bool HasUnfinishedGoal
    {
        get
        {
            lock (_gate)
            {
                // Paused, failed, blocked, budget-exhausted and interrupted goals all count as
                // unfinished here, because GoalEnded treats only three statuses as terminal.
                var goal = _goal;
                return goal is not null && !GoalEnded(goal);
            }
        }
    }

    /// <summary>
    /// Reads Goal once under _gate, then formats that snapshot.
    /// </summary>
    public string GoalStatusText => FormatGoal(Goal);

    /// <summary>
    /// Maps the status to a prefix and appends the objective summary. A paused goal summarised as
    /// "fix build" gives "Goal paused — /goal resume to continue: fix build". Blocked and
    /// WaitingForDependency are worded differently when the payload marks an email wait, and
    /// statuses with no case of their own read as "Working toward goal".
    /// </summary>
    public static string FormatGoal(SydeTor.Agent.Continual.ContinualObjectiveSnapshot? goal)
    {
        if (goal is null) { return "No goal set. Use /goal <objective> to keep working until it is verified."; }
        var status = goal.Status switch
        {
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Completed => "Goal completed and verified",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Paused => "Goal paused — /goal resume to continue",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Cancelled or
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Replaced => "Goal cancelled",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Blocked or
            SydeTor.Agent.Continual.ContinualObjectiveStatus.WaitingForDependency =>
                SydeTor.Coding.Goals.CodingGoalPayload.Read(goal).EmailWaitParked
                    ? "Waiting for email — continues automatically when it arrives"
                    : "Goal needs your input — /goal resume after providing it",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.RetryWaiting => "Goal retry scheduled",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Failed or
            SydeTor.Agent.Continual.ContinualObjectiveStatus.BudgetExhausted => "Goal needs attention — /goal resume to retry",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Interrupted =>
                "Goal interrupted — /goal resume to inspect saved results",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Evaluating => "Checking goal completion",
            SydeTor.Agent.Continual.ContinualObjectiveStatus.Continuing => "Continuing goal",
            _ => "Working toward goal"
        };
        return status + ": " + goal.ObjectiveSummary;
    }

    /// <summary>
    /// Only Completed, Cancelled and Replaced are terminal, so Failed, BudgetExhausted and
    /// Interrupted goals can still be resumed.
    /// </summary>
    private static bool GoalEnded(SydeTor.Agent.Continual.ContinualObjectiveSnapshot goal) =>
        goal.Status is SydeTor.Agent.Continual.ContinualObjectiveStatus.Completed
            or SydeTor.Agent.Continual.ContinualObjectiveStatus.Cancelled
            or SydeTor.Agent.Continual.ContinualObjectiveStatus.Replaced;

    /// <summary>
    /// Runs synchronously under _gate and wraps the result in a Task. It returns false in plan mode
    /// or while an unfinished goal exists; an ended goal does not block a new one.
    /// </summary>
    public Task<bool> StartGoalAsync(
        string objective,
        string laneName,
        CodingPermissionMode permissionMode = default,
        bool? allowHandOff = null,
        string? modelOverride = null,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        lock (_gate)
        {
            var goal = _goal;
            if (_planMode || (goal is not null && !GoalEnded(goal)))
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(TrySendCore(
                objective,
                laneName,
                permissionMode,
                allowHandOff,
                modelOverride,
                false,
                attachments,
                null,
                null,
                true,
                null,
                null,
                false,
                false,
                null,
                null,
                null));
        }
    }

    /// <summary>
    /// Needs an existing goal that has not ended. It re-sends the stored objective text with the
    /// payload's attachments, a continuation context built from the objective, and the goal's Id.
    /// </summary>
    public bool ResumeGoal(
        string laneName,
        CodingPermissionMode permissionMode = default,
        bool? allowHandOff = null,
        string? modelOverride = null)
    {
        lock (_gate)
        {
            var goal = _goal;
            if (_planMode || goal is null || GoalEnded(goal))
            {
                return false;
            }

            return TrySendCore(
                goal.ObjectiveText,
                laneName,
                permissionMode,
                allowHandOff,
                modelOverride,
                true,
                CodingGoalPayload.Read(goal).Attachments,
                null,
                new CodingContinuationContext(goal.ObjectiveText, Array.Empty<string>()),
                false,
                goal.Id,
                null,
                false,
                false,
                null,
                null,
                null);
        }
    }

    public Task PauseGoalAsync() => ControlGoalAsync(CodingGoalControl.Pause);

    public Task CancelGoalAsync() => ControlGoalAsync(CodingGoalControl.Cancel);

    /// <summary>
    /// Does nothing when no orchestrator is registered, leaving the cache as it was. Otherwise
    /// _goal is overwritten even when the store returns null, and a non-null goal is then passed to
    /// the self-improvement coordinator outside the lock.
    /// </summary>
    private async Task LoadGoalAsync(CancellationToken ct)
    {
        var goals = _services.GetService<CodingGoalOrchestrator>();
        if (goals is null)
        {
            return;
        }

        var goal = await goals.GetAsync(ConversationId, ct).ConfigureAwait(false);
        lock (_gate) { _goal = goal; }
        if (goal is not null)
        {
            var improvement = _services.GetService<GoalSelfImprovementCoordinator>();
            if (improvement is not null)
            {
                await improvement.ObserveAsync(goal, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Resumes a goal after an installed repair. The goal and _stopGeneration are captured under
    /// _gate, the repair resume runs on the thread pool, and a turn is started only when no stop
    /// arrived and the resumed goal is still the cached one.
    /// </summary>
    public async Task<bool> TryContinueAfterInstalledRepairAsync(CancellationToken ct = default)
    {
        if (!_allowInstalledRepair)
        {
            return false;
        }

        var repair = _services.GetService<GoalSelfImprovementCoordinator>();
        if (repair is null)
        {
            return false;
        }

        SydeTor.Agent.Continual.ContinualObjectiveSnapshot before;
        long stopGeneration;
        lock (_gate)
        {
            if (_disposed || _running || _planMode || _goal is null)
            {
                return false;
            }
            before = _goal;
            stopGeneration = _stopGeneration;
        }

        var resumed = await Task.Run(
            () => repair.ResumeAfterVerifiedFixAsync(before.Id, ct),
            ct).ConfigureAwait(false);
        lock (_gate)
        {
            // An unchanged generation means no stop came during the await. In that case a failed
            // check simply returns false and does not re-park the goal.
            if (_stopGeneration == stopGeneration)
            {
                if (resumed is null || _disposed || _running || _planMode ||
                    _goal?.Id != resumed.Id)
                {
                    return false;
                }

                // The cache takes the resumed snapshot before the turn is sent, and the turn
                // origin carries the resumed version under the "milevan.installed-goal-repair"
                // key.
                _goal = resumed;
                return TrySendCore(
                    resumed.ObjectiveText,
                    ActiveLane,
                    default,
                    null,
                    ActiveModel ?? resumed.Model,
                    true,
                    CodingGoalPayload.Read(resumed).Attachments,
                    new TurnOrigin(
                        resumed.Authority.AuthorityId,
                        resumed.Authority.Unattended,
                        new Dictionary<string, string>
                        {
                            ["milevan.installed-goal-repair"] =
                                resumed.Version.ToString(CultureInfo.InvariantCulture)
                        }),
                    new CodingContinuationContext(resumed.ObjectiveText, Array.Empty<string>()),
                    false,
                    resumed.Id,
                    null,
                    false,
                    false,
                    null,
                    null,
                    null);
            }
        }

        // A stop arrived while the repair resumed the goal: park it again unless it moved on.
        var store = _services.GetService<ICodingGoalStore>();
        if (store is not null)
        {
            var current = await store.GetAsync(before.Id, CancellationToken.None).ConfigureAwait(false);
            var capturedIntent = GoalRepairLink.Intent(before, false);
            // The loop keeps trying to pause while the goal has not ended, is not already paused
            // and keeps the intent captured before the repair.
            while (current is not null &&
                   !GoalEnded(current) &&
                   current.Status != SydeTor.Agent.Continual.ContinualObjectiveStatus.Paused &&
                   GoalRepairLink.Intent(current, false) == capturedIntent)
            {
                // Only two versions may be paused. One is the version seen before the repair. The
                // other is exactly one higher, and only when its repair continuation was scheduled
                // for that version with the same intent digest. For example, with before at 7,
                // version 8 qualifies only if GoalVersion is 8; version 9 stops the loop.
                if (current.Version != before.Version)
                {
                    if (current.Version != before.Version + 1)
                    {
                        break;
                    }

                    var continuation = CodingGoalPayload.Read(current).RepairContinuation;
                    if (continuation is null ||
                        continuation.GoalVersion != current.Version ||
                        continuation.IntentDigest != capturedIntent)
                    {
                        break;
                    }
                }

                // A true result ends the loop. On false, the goal is read again and the version
                // and intent checks repeat.
                if (await store.ControlAsync(
                        current.Id,
                        current.Version,
                        CodingGoalControl.Pause,
                        DateTimeOffset.UtcNow,
                        CancellationToken.None).ConfigureAwait(false))
                {
                    break;
                }

                current = await store.GetAsync(before.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // The cache is reloaded whether or not a pause succeeded, so Goal shows what the store
            // now holds.
            await LoadGoalAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // On this stop path no turn is started.
        return false;
    }

    /// <summary>
    /// Wakes a goal parked on email. The stop generation is captured before the store lookup and
    /// compared again afterwards, so a stop that arrives during the lookup cancels the wake.
    /// </summary>
    public async Task<bool> TryContinueAfterEmailAsync(CancellationToken ct = default)
    {
        var store = _services.GetService<ICodingGoalStore>();
        if (store is null)
        {
            return false;
        }

        long generation;
        lock (_gate)
        {
            if (_disposed || _running || _planMode)
            {
                return false;
            }
            generation = _stopGeneration;
        }

        // Loads the latest goal for this conversation under the "lanverel-code" key.
        var goal = await store
            .GetLatestForConversationAsync("lanverel-code", ConversationId, ct)
            .ConfigureAwait(false);
        // The owner profile identity is passed only when the store is a FileCodingGoalStore;
        // otherwise CanDispatch receives null.
        if (goal is null ||
            !GoalEmailCoordinator.CanDispatch(goal, (store as FileCodingGoalStore)?.EmailOwnerProfileIdentity))
        {
            return false;
        }

        lock (_gate)
        {
            // Unlike the repair path, a stop here just returns false; nothing is paused again.
            if (_disposed || _running || _planMode || generation != _stopGeneration)
            {
                return false;
            }

            // The cache takes the store's goal before the turn is sent, and the turn origin
            // records its version under "milevan.email-wake".
            _goal = goal;
            return TrySendCore(
                goal.ObjectiveText,
                ActiveLane,
                default,
                null,
                ActiveModel ?? goal.Model,
                true,
                CodingGoalPayload.Read(goal).Attachments,
                new TurnOrigin(
                    goal.Authority.AuthorityId,
                    goal.Authority.Unattended,
                    new Dictionary<string, string>
                    {
                        ["milevan.email-wake"] =
                            goal.Version.ToString(CultureInfo.InvariantCulture)
                    }),
                new CodingContinuationContext(goal.ObjectiveText, Array.Empty<string>()),
                false,
                goal.Id,
                null,
                false,
                false,
                null,
                null,
                null);
        }
    }
}

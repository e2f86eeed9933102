/*
 * Runs the queue and turn lifecycle of a conversation: it accepts follow-up prompts into a queue,
 * closes out finished turns, writes job journal snapshots, and reattaches goals. Shared fields are
 * read and written under the `_gate` lock. Queue edits are serialized by `_queueControlGate` and
 * journal saves by `_journalGate`. A queued prompt is protected first, then added under the lock,
 * then persisted; if saving fails it is removed again and the queue is paused. Both adding a
 * prompt and finishing a clean turn end by calling `StartNextQueued`, which moves the queue
 * forward.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Engagement;
using SydeTor.Coding.Files;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.HarnessLearning;
using SydeTor.LlmRouting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns true only when the prompt was protected, added and persisted. It returns false for
    /// blank text, a disposed runner, a runner awaiting saved history, or a failure while
    /// protecting or saving.
    /// </summary>
    public async Task<bool> AddQueuedPromptAsync(
        string text,
        string laneName,
        CodingPermissionMode permissionMode,
        bool? allowHandOff,
        string? modelOverride,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        // When `RuntimeWork` exists, the whole call holds its lease, and the outer finally
        // releases it. Passing `CancellationToken.None` means the wait for the lease cannot be
        // abandoned.
        IDisposable? taskOwner = RuntimeWork is null
            ? null
            : await RuntimeWork.EnterAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // This check sits inside the try so the lease is released even on this early return.
            if (string.IsNullOrWhiteSpace(text)) return false;

            lock (_gate)
            {
                if (_disposed || AwaitingSavedHistory) return false;
            }

            (string StoredText, bool LocalInferenceOnly) prompt;
            try
            {
                // Protection yields the text to store and whether the prompt is limited to local
                // inference. Any exception here ends with an error notice, and nothing is queued.
                prompt = await ProtectQueuedPromptAsync(text).ConfigureAwait(false);
            }
            catch (Exception)
            {
                AddNotice(NoticeKind.Error,
                    "Could not protect your follow-up and its task settings. The follow-up was not queued.");
                Changed?.Invoke();
                return false;
            }

            // The mutation counter is raised under `_gate` while this queue change is in progress,
            // and the finally below lowers it on every path.
            await _queueControlGate.WaitAsync().ConfigureAwait(false);
            lock (_gate) _queueMutations++;
            try
            {
                QueuedTurn queuedTurn;
                lock (_gate)
                {
                    // Disposal is checked again because the runner may have been disposed while
                    // protection or the gate was being awaited.
                    if (_disposed) return false;
                    // The third argument is true for every permission mode except ReadOnly. A null
                    // attachment list becomes an empty array.
                    queuedTurn = new QueuedTurn(prompt.StoredText, laneName, permissionMode != CodingPermissionMode.ReadOnly, allowHandOff)
                    {
                        LocalInferenceOnly = prompt.LocalInferenceOnly,
                        PermissionMode = CodingPermissionPolicy.Name(permissionMode),
                        ModelOverride = modelOverride,
                        Attachments = attachments?.ToArray() ?? [],
                    };
                    _queue.Add(queuedTurn);
                }

                try
                {
                    await PersistAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    lock (_gate)
                    {
                        // This rollback keeps the in-memory queue matching what was last saved.
                        // Pausing stops the queue from moving on after a save failure.
                        _queue.Remove(queuedTurn);
                        _queuePaused = true;
                    }
                    AddNotice(NoticeKind.Error,
                        "Could not save your follow-up. It was not queued. Check the data folder and retry.");
                    Changed?.Invoke();
                    return false;
                }
                return true;
            }
            finally
            {
                // This runs on all paths, including the disposed return and the save-failure
                // return, so `Changed` fires a second time after a failure. `StartNextQueued` runs
                // only after the queue gate is released.
                lock (_gate) _queueMutations--;
                _queueControlGate.Release();
                Changed?.Invoke();
                StartNextQueued();
            }
        }
        finally { taskOwner?.Dispose(); }
    }

    /// <summary>
    /// Settles the job state, persists it, records optional invitation evidence, and handles a
    /// cancellation that arrives during those awaits before clearing `_running`.
    /// </summary>
    private async Task FinishTurnAsync(TurnResult result)
    {
        CancellationToken cancellation;
        lock (_gate)
        {
            // A goal run counts as completed only if the goal itself has status Completed,
            // whatever the turn reported.
            if (_runningGoal && (_goal is null || _goal.Status != ContinualObjectiveStatus.Completed))
                result = result with { Completed = false };
            // A cancellation requested on the current turn's token overrides the result's own
            // Cancelled flag.
            cancellation = _turnCts?.Token ?? CancellationToken.None;
            if (cancellation.IsCancellationRequested)
                result = result with { Cancelled = true };
            // Precedence is cancelled, then error, then completed. For example, a cancelled turn
            // that also carries an error becomes Stopped and its context attempt becomes Stopped,
            // not Held.
            _jobState = result.Cancelled ? "Stopped"
                : result.Error is not null ? "Failed" : result.Completed ? "Completed" : "Incomplete";
            FinishContextAttemptUnlocked(result.Cancelled ? "Stopped"
                : result.Error is not null ? "Held" : result.Completed ? "Completed" : "Ended");
            _activeRouteSwitch?.Close(result.Cancelled);
            // An incomplete turn pauses the queue unless it yielded to the runtime. For example,
            // Completed=false with RuntimeYielded=true leaves the queue running.
            if (result.Cancelled || result.Error is not null || !result.Completed && !result.RuntimeYielded)
                _queuePaused = true;
            _runningGoal = false;
        }
        // The outcome of this first save feeds `JournalSaved` in the completion evidence.
        var journalSaved = await PersistSafelyAsync().ConfigureAwait(false);
        if (result.CompletionEvidence is not null)
        {
            // The evidence is refreshed with the settled flags. Cancelled re-reads the token in
            // case cancellation came after the first check. `JournalSaved` also requires a job
            // store.
            lock (_gate)
                result = result with
                {
                    CompletionEvidence = result.CompletionEvidence with
                    {
                        Completed = result.Completed,
                        Cancelled = result.Cancelled || _turnCts?.IsCancellationRequested == true,
                        HasError = result.Error is not null,
                        JournalSaved = journalSaved && _jobs is not null,
                        AcceptancePassed = _acceptance?.Status == CodingAcceptanceStatus.Passed,
                        AcceptanceFailed = _acceptance?.Status == CodingAcceptanceStatus.Failed,
                    },
                };
            // The invitation store is optional. When it is not registered, no invitation record is
            // made.
            if (_services.GetService<StarInvitationStore>() is { } invitationStore)
            {
                try
                {
                    await invitationStore.RecordAsync(result.CompletionEvidence, cancellation,
                        TranscriptRetentionChanged).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // Cancellation already has a Stopped entry; optional invitation bookkeeping must not change it.
                }
                catch (Exception)
                {
                    // Invitation eligibility is optional ambient state.
                    _logger.LogWarning("Could not save optional invitation eligibility.");
                }
            }
        }

        bool shouldFinalize = false;
        lock (_gate)
        {
            // This covers a cancellation that arrived during the awaits above. If no completion
            // was committed yet, the turn becomes Stopped and is saved again.
            if (!_completionCommitted && cancellation.IsCancellationRequested && !result.Cancelled)
            {
                result = result with
                {
                    Cancelled = true,
                    CompletionEvidence = result.CompletionEvidence is null
                        ? null
                        : result.CompletionEvidence with { Cancelled = true },
                };
                _jobState = "Stopped";
                _queuePaused = true;
                shouldFinalize = true;
            }
            // A completion is committed only for a completed or yielded result with no
            // cancellation or error. Nothing in this method clears the flag.
            if (result.Completed || result.RuntimeYielded)
            {
                if (!result.Cancelled && result.Error is null)
                {
                    _completionCommitted = true;
                }
            }
            // A committed completion with a paused queue also triggers a second save. In that case
            // `_running` stays true until the save finishes.
            shouldFinalize |= _completionCommitted && _queuePaused;
            if (!shouldFinalize) _running = false;
        }

        if (shouldFinalize)
        {
            await PersistSafelyAsync().ConfigureAwait(false);
            lock (_gate) _running = false;
        }

        Changed?.Invoke();
        // Yielded turns do not raise `TurnFinished`.
        if (!result.RuntimeYielded) TurnFinished?.Invoke(result);
        // A cancelled or failed turn starts the next queued prompt only when steering is resuming.
        if (_resumeSteering || !result.Cancelled && result.Error is null) StartNextQueued();
    }

    /// <summary>
    /// Without a job store, a plan change is applied directly. With one, the snapshot describes the
    /// state after the plan change (revision plus one, proposal cleared), and the change is applied
    /// to memory only after `Save` returns without throwing.
    /// </summary>
    private async Task PublishJournalAsync(bool? planChange, Guid? planOperation = null)
    {
        using var taskOwner = BindTaskOwner();
        if (_jobs is null)
        {
            if (planChange is { } change)
            {
                lock (_gate) ChangePlanMode(change, planOperation);
            }
            return;
        }

        // Saves are serialized so snapshots reach the store in the order they were taken.
        await _journalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ConversationJob snapshot;
            lock (_gate)
            {
                // The snapshot is built under the lock so it reflects one consistent state. The
                // queue is copied to an array.
                snapshot = new ConversationJob
                {
                    Assistance = _jobAssistance,
                    OpinionsObtained = _jobOpinionsObtained,
                    LocalInferenceOnly = _jobLocalInferenceOnly,
                    PlanMode = planChange ?? _planMode,
                    PlanRevision = planChange is null ? _planRevision : _planRevision + 1,
                    LastPlanCommand = planChange is null ? _lastPlanCommand : planOperation,
                    ProposalPlanUpdatedUtc = _proposalPlanUpdatedUtc,
                    ProposalId = planChange is null && _planProposed ? _proposalId : null,
                    ProposalText = planChange is null && _planProposed ? _proposalText : null,
                    RouteSwitches = RouteSwitches,
                    RouteSwitchTurnId = LastRouteSwitchTurnId,
                    State = _jobState,
                    Request = _jobRequest,
                    Continuation = _jobContinuation,
                    Attachments = _jobAttachments,
                    StartedUtc = _jobStarted,
                    IsGoal = _jobIsGoal,
                    ActiveLane = _chatLane,
                    ActiveModel = _chatModel,
                    QueuePaused = _queuePaused,
                    Queue = _queue.ToArray(),
                    Elapsed = _elapsed,
                    CompletedToolCalls = _completedToolCalls,
                    ReportedTokens = _reportedTokens,
                    ReportedCostUsd = _reportedCost,
                    Acceptance = _acceptance,
                    Entries = _journal is null
                        ? _entries.Select(SavedTranscriptEntry.From).OfType<SavedTranscriptEntry>().ToArray()
                        : Array.Empty<SavedTranscriptEntry>(),
                };
            }
            // `Save` runs on the thread pool. If it throws, the plan change is not applied and the
            // exception propagates after the gate is released.
            await Task.Run(() => _jobs.Save(ConversationId, snapshot)).ConfigureAwait(false);
            if (planChange is { } change)
            {
                lock (_gate) ChangePlanMode(change, planOperation);
            }
        }
        finally
        {
            _journalGate.Release();
        }
    }

    /// <summary>
    /// The session's workspace (null while its task checkout is unavailable) and the reader of its working-tree
    /// changes, for the app's file views and editor links.
    /// </summary>
    public Task<(CodingWorkspace? Workspace, WorkingTreeChangesReader? WorkingTreeChanges)> ResolveWorkspaceFilesAsync(CancellationToken ct = default)
        => ReviewContextAsync(ct);

    /// <summary>
    /// The changes reader is looked up whether or not a workspace resolves. Only an unavailable
    /// task worktree is turned into a null workspace; any other exception propagates.
    /// </summary>
    private async Task<(CodingWorkspace? Workspace, WorkingTreeChangesReader? WorkingTreeChanges)> ReviewContextAsync(CancellationToken ct)
    {
        // Reviewed changes come only from the bound worktree, and are absent until that worktree exists.
        var workingTreeChanges = _services.GetService<WorkingTreeChangesReader>();
        try
        {
            var workspace = await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
            return (workspace, workingTreeChanges);
        }
        catch (TaskWorktreeUnavailableException)
        {
            return (null, workingTreeChanges);
        }
    }

    /// <summary>
    /// Returns (false, null) when the goal store lacks the needed interface, the lease wait is
    /// cancelled, or the goal is missing or released. On success it returns a resume message.
    /// </summary>
    private async Task<(bool Attached, string? Message)> AttachGoalAsync(
        Guid expectedGoalId, CancellationToken ct, string? laneName, CodingPermissionMode permissionMode,
        bool? allowHandOff, string? modelOverride)
    {
        if (_goals is not ICodingGoalStore store)
            return (false, null);
        IDisposable? taskOwner;
        try
        {
            // The null-forgiving operator assumes `RuntimeWork` is set whenever a goal store is.
            // The lease is held until the method returns.
            taskOwner = await RuntimeWork!.EnterAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return (false, null); }
        using var lease = taskOwner;
        var goal = await store.GetAsync(expectedGoalId, ct).ConfigureAwait(false);
        // This pattern rejects both a null goal and a goal whose status is Released.
        if (goal is not { Status: not ContinualObjectiveStatus.Released })
            return (false, null);
        // The lane and model are fixed before the goal is assigned, so work started by the
        // assignment sees them.
        FreezeGoalRuntimeSettings(laneName, permissionMode, allowHandOff, modelOverride);
        Goal = goal;
        return (true, $"Resumed goal {goal.Id}: {goal.ObjectiveText}");
    }

    /// <summary>
    /// Keeps the route that a reattached goal continues on: the given lane and model become the
    /// runner's active ones; the permission mode and hand-off stay with each continuation's send.
    /// </summary>
    private void FreezeGoalRuntimeSettings(string? laneName, CodingPermissionMode permissionMode, bool? allowHandOff,
        string? modelOverride)
    {
        lock (_gate)
        {
            // A null lane or model keeps the runner's current value.
            if (laneName is not null) _chatLane = laneName;
            if (modelOverride is not null) _chatModel = modelOverride;
        }
    }
}

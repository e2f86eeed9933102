/*
 * Takes a checkpoint of the conversation's workspace before each turn and, after the turn, records
 * what changed as an undoable entry. It previews and runs the undo of such entries and folds each
 * TurnEvent into the conversation's entries, notices, live status fields and the caller's
 * TurnResult. BeginCheckpointAsync comes first; CompleteCheckpointAsync is called afterwards with
 * the checkpoint it returned. Apply takes _gate and hands off to ApplyUnlocked, so every event
 * mutation, and the busy flags that UndoAsync checks, run under that one lock. Streamed text
 * gathers in a single AssistantEntry that Streaming() opens lazily and CloseStreaming() ends
 * whenever a tool call, lane change or error starts a new block.
 */
using MileVan.Hosting.Secrets;

using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Engagement;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Routing;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

/// <summary>MileVan.Hosting.ConversationRunner.</summary>
public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns null when checkpointing is not possible: no TurnCheckpointService is registered, no
    /// workspace resolves for this conversation, the token is cancelled (swallowed, not rethrown),
    /// or any other exception occurs (logged as a warning). CompleteCheckpointAsync takes a
    /// non-null checkpoint, so a null here means the turn has no completion step.
    /// </summary>
    private async Task<TurnCheckpoint?> BeginCheckpointAsync(CancellationToken ct)
    {
        var checkpoints = _services.GetService<TurnCheckpointService>();
        if (checkpoints is null) return null;
        try
        {
            CodingWorkspace? workspace;
            // The resolver comes from a short-lived scope that is disposed as soon as the
            // workspace is resolved, while the checkpoint service above comes from the root
            // provider.
            using (var scope = _services.CreateScope())
            {
                // With no resolver registered, the null-conditional gives null and the coalesce
                // substitutes a completed null task, so the await yields a null workspace instead
                // of throwing.
                workspace = await (scope.ServiceProvider.GetService<ICodingWorkspaceResolver>()?.ResolveAsync(ConversationId, ct)
                    ?? Task.FromResult<CodingWorkspace?>(null)).ConfigureAwait(false);
            }
            if (workspace is null) return null;
            var start = await checkpoints.BeginAsync(workspace.FullRoot, ConversationId, ct).ConfigureAwait(false);
            // Only changes are named in the journal: "a turn in a project
            // that is not a git repository cannot be undone" is true every
            // single turn, and thirty identical lines about what does not
            // exist are noise the user has to scroll past. The first turn
            // names the limit; a later turn names it again only when it is a
            // different problem.
            if (start.Checkpoint is null && !start.NotARepository && start.UnavailableReason is { } reason)
            {
                // The comparison and the update of _checkpointNotice happen in one lock. Reasons
                // A, A, B across three turns announce on the first and third only. A successful
                // checkpoint does not reset the remembered reason, so A, success, A announces
                // once.
                var announce = false;
                lock (_gate) { announce = !string.Equals(_checkpointNotice, reason, StringComparison.Ordinal); _checkpointNotice = reason; }
                if (announce) AddNotice(NoticeKind.Info, $"This turn cannot be undone: {reason}");
            }
            return start.Checkpoint;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not take the turn checkpoint for {Conversation}.", ConversationId);
            return null;
        }
    }

    private async Task CompleteCheckpointAsync(TurnCheckpoint checkpoint, TurnResult result)
    {
        try
        {
            // GetRequiredService throws when the service is missing; that throw lands in the catch
            // below like any other failure. CancellationToken.None lets the record finish even
            // when the turn itself was cancelled.
            var service = _services.GetRequiredService<TurnCheckpointService>();
            var record = await service.CompleteAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            if (record.UnavailableReason is { } unavailable)
            {
                AddNotice(NoticeKind.Info, $"This turn cannot be undone: {unavailable}");
                return;
            }
            // There are three outcomes: an unavailable reason gives an info notice and no entry;
            // zero changes gives nothing; otherwise the turn is marked as having changed the
            // workspace and a TurnChangesEntry becomes a later undo target.
            if (record.Changes.Count == 0) return;
            result.WorkspaceChanged = true;
            // The entry is added and journaled under _gate, the same lock ApplyUnlocked runs
            // under, so it cannot interleave with event entries being added.
            lock (_gate)
            {
                var entry = new TurnChangesEntry
                {
                    CheckpointId = record.CheckpointId,
                    RepositoryRoot = record.RepositoryRoot,
                    Files = record.Changes,
                    HeadMoved = record.HeadMoved,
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

    /// <summary>The most recent turn the user has not already undone.</summary>
    public TurnChangesEntry? LastUndoableTurn()
    {
        // Scans every entry and keeps the last TurnChangesEntry not flagged Undone. After the
        // newest turn is undone, the one before it becomes the answer.
        lock (_gate) return _entries.OfType<TurnChangesEntry>().LastOrDefault(e => !e.Undone);
    }

    /// <summary>Plan the removal of everything a recorded turn changed,
    /// creating nothing and saving nothing.</summary>
    public async Task<TurnUndoResult> PreviewUndoAsync(string entryId, CancellationToken ct = default)
    {
        // When RuntimeWork is set, the call waits for admission and holds it until the method
        // returns. Otherwise admission is null and the using does nothing.
        using var admission = RuntimeWork is null ? null : await RuntimeWork.EnterAsync(ct).ConfigureAwait(false);
        // Only _disposed is checked here. Unlike UndoAsync, the preview does not look at _running,
        // _forking or _undoing, since it changes nothing.
        lock (_gate) if (_disposed) return UndoUnavailable("This session is closed.");
        var entry = FindUndoTarget(entryId);
        if (entry is null) return UndoUnavailable("That turn has no recorded file changes.");
        // Any non-null reason from the workspace check is returned as an Unavailable result before
        // the service is even looked up.
        if (await CheckTaskUndoWorkspaceAsync(entry, ct).ConfigureAwait(false) is { } workspaceReason)
            return UndoUnavailable(workspaceReason);
        // A missing service ends in Unavailable. Exceptions thrown by the service's preview are
        // not caught in this method and reach the caller, whereas UndoAsync turns them into a
        // Failed result.
        var service = _services.GetService<TurnCheckpointService>();
        if (service is null) return UndoUnavailable("Undo is not available in this host.");
        // Run the preview off the caller's thread.
        return await Task.Run(
            () => service.PreviewUndoAsync(entry.RepositoryRoot, ConversationId, entry.CheckpointId, ct), ct)
            .ConfigureAwait(false);
    }

    /// <summary>Remove the files a recorded turn changed, byte-exact.</summary>
    /// <remarks>
    /// Never runs while a turn is in flight, a fork is running or another
    /// undo is running.
    /// </remarks>
    public async Task<TurnUndoResult> UndoAsync(
        string entryId, TurnUndoConflictMode mode, CancellationToken ct = default)
    {
        // The same admission as the preview is held for the whole undo, including the wait on the
        // service.
        using var admission = RuntimeWork is null ? null : await RuntimeWork.EnterAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            if (_disposed) return UndoUnavailable("This session is closed.");
        }
        var entry = FindUndoTarget(entryId);
        if (entry is null) return UndoUnavailable("That turn has no recorded file changes.");
        // Re-checked here: a preview's check may have been raced.
        if (await CheckTaskUndoWorkspaceAsync(entry, ct).ConfigureAwait(false) is { } workspaceReason)
            return UndoUnavailable(workspaceReason);
        var service = _services.GetService<TurnCheckpointService>();
        if (service is null) return UndoUnavailable("Undo is not available in this host.");
        // The busy checks and setting _undoing happen in one lock, so two concurrent undos cannot
        // both pass. _disposed is checked again because the awaits above gave other callers time
        // to close the session.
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
            // mode is passed through to the service; this method leaves conflict handling entirely
            // to it.
            outcome = await Task.Run(
                () => service.UndoAsync(entry.RepositoryRoot, ConversationId, entry.CheckpointId, mode, ct), ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation _undoing is cleared and the exception is rethrown, so no journal
            // entry, notice, Changed event or queue start happens for that attempt.
            lock (_gate) _undoing = false;
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes a Failed result carrying the exception message and then
            // follows the same notice path as a normal outcome.
            _logger.LogWarning(ex, "Undo failed for {Conversation}.", ConversationId);
            outcome = new TurnUndoResult { Status = TurnUndoStatus.Failed, Summary = $"Undo failed: {ex.Message}" };
        }
        lock (_gate)
        {
            _undoing = false;
            // The entry is only marked undone when nothing was kept. An Undone result whose Kept
            // list holds one path leaves the entry undoable, so LastUndoableTurn still returns it
            // for another try.
            if (outcome.Status is TurnUndoStatus.Undone or TurnUndoStatus.NothingToUndo
                && outcome.Kept.Count == 0)
            {
                entry.Undone = true;
                Journal(entry);
            }
            // Preview outcomes never produce a notice; Failed becomes an Error notice and every
            // other status an Info notice.
            if (outcome.Status is not TurnUndoStatus.Preview)
                AddNoticeUnlocked(outcome.Status is TurnUndoStatus.Failed ? NoticeKind.Error : NoticeKind.Info,
                    outcome.Summary, UndoDetails(outcome));
        }
        // Changed and StartNextQueued run outside the lock and after _undoing is cleared.
        Changed?.Invoke();
        StartNextQueued();
        return outcome;
    }

    /// <summary>
    /// Matches on Id among TurnChangesEntry items only. It does not filter on Undone, so an already
    /// undone entry is still found.
    /// </summary>
    private TurnChangesEntry? FindUndoTarget(string entryId)
    {
        lock (_gate) return _entries.OfType<TurnChangesEntry>().FirstOrDefault(e => e.Id == entryId);
    }

    private static TurnUndoResult UndoUnavailable(string summary) =>
        new() { Status = TurnUndoStatus.Unavailable, Summary = summary };

    /// <summary>The per-file outcome of an undo, for the journal's details
    /// block. Null when there is nothing beyond the summary line.</summary>
    public static string? UndoDetails(TurnUndoResult outcome)
    {
        // Each section ends with a newline, and a later section prepends another one, which leaves
        // a blank line between sections. Restored [a] and Kept [b] give "Restored:\n  a\n\nLeft as
        // they are:\n  b" after TrimEnd.
        var text = new System.Text.StringBuilder();
        // Empty lists add no heading at all. The result is null only when all three lists are
        // empty and there is no BackupRef.
        void Section(string title, IReadOnlyList<string> paths)
        {
            if (paths.Count == 0) return;
            if (text.Length > 0) text.Append('\n');
            text.Append(title).Append(":\n");
            foreach (var path in paths) text.Append("  ").Append(path).Append('\n');
        }
        Section("Restored", outcome.Restored);
        Section("Deleted (created by the turn)", outcome.Deleted);
        Section("Left as they are", outcome.Kept);
        if (outcome.BackupRef is { } backup)
            text.Append($"\nThe replaced content is saved in git as {backup} (git checkout {backup} -- <path> brings a file back).");
        return text.Length == 0 ? null : text.ToString().TrimEnd();
    }

    /// <summary>
    /// With no secrets component the text, null included, passes through unchanged. Otherwise the
    /// scrubbed text is returned, and a Secret notice is posted when the scrubber reports a
    /// message. overwriteExisting is forwarded as given.
    /// </summary>
    private async Task<string?> IntakeSecretsAsync(string? text, CancellationToken ct, bool overwriteExisting = true)
    {
        if (_secrets is null) return text;
        var outcome = await _secrets.ScrubAsync(text, ct, overwriteExisting).ConfigureAwait(false);
        if (outcome.Message is not null) AddNotice(NoticeKind.Secret, outcome.Message);
        return outcome.Text;
    }

    /// <summary>
    /// sequence defaults to long.MaxValue, so a call without a sequence counts as cleared only if
    /// _clearedThroughEvent is itself long.MaxValue.
    /// </summary>
    private void Apply(TurnEvent evt, TurnResult result, long sequence = long.MaxValue)
    {
        lock (_gate)
        {
            // With _clearedThroughEvent at 40, event 38 sets the flag and event 41 does not. The
            // flag only lives for this one call.
            _applyingClearedEvent = sequence <= _clearedThroughEvent;
            try { ApplyUnlocked(evt, result); }
            finally
            {
                // A cleared event may have opened a streaming entry that _live does not contain.
                // That entry is dropped, so later text opens a fresh entry instead of growing it.
                if (_applyingClearedEvent && _streaming is not null && !_live.Contains(_streaming))
                    _streaming = null;
                _applyingClearedEvent = false;
            }
        }
    }

    private void ApplyUnlocked(TurnEvent evt, TurnResult result)
    {
        // The first matching case wins. Events that match no case, such as recovery progress for
        // another goal or automatic compaction completions, change nothing.
        switch (evt)
        {
            case CodingGoalRecoveryProgress progress when progress.GoalId == _goal?.Id:
                _phase = progress.Summary;
                AddNoticeUnlocked(NoticeKind.Info, progress.Summary);
                break;
            // Receipt is null-checked here: a null receipt also compares unequal to Active and
            // stops in this case. That guarantees the case below only sees an Active, non-null
            // receipt.
            case TurnRouteSwitchChanged sw when sw.Receipt?.Status != RouteSwitchStatus.Active:
                // Fail-closed: pending means the previous route remains the
                // send_to_route target; failed means no route mutation.
                break;
            case TurnRouteSwitchChanged sw:
            {
                ActiveLane = sw.Receipt.LaneName;
                ActiveModel = sw.Receipt.Model;
                // Unlike the lane-selected case, which adds unconditionally, this add is skipped
                // when the lane is already listed.
                if (!result.LanesUsed.Contains(ActiveLane)) result.LanesUsed.Add(ActiveLane);
                // Append followed by TakeLast(12) keeps only the newest twelve routes: twelve
                // stored plus one new drops the oldest.
                _observedModelRoutes = _observedModelRoutes.Append(new AgentModelRoute(ActiveLane, sw.Receipt.Provider, ActiveModel, CodingModelLocation.Unknown, DateTime.UtcNow, "Active switch returned on this route")).TakeLast(12).ToArray();
                break;
            }
            // A yield closes any open streaming text and only changes the status fields; no notice
            // is posted.
            case CodingGoalRuntimeYielded yielded:
                _goal = yielded.Goal;
                result.RuntimeYielded = true;
                _phase = "Applying saved settings";
                CloseStreaming();
                break;

            case CodingGoalChanged changed:
                _goal = changed.Goal;
                AddNoticeUnlocked(NoticeKind.Info, GoalStatusText);
                CloseStreaming();
                break;

            case CodingLaneSelected sel:
            {
                // A new lane attempt clears completion, error, final text and acceptance, so a
                // retry on another lane starts from a blank result.
                result.Completed = false;
                result.Error = null;
                result.FinalText = null;
                _acceptance = null;
                // A selection still awaiting confirmation posts a notice and leaves ActiveLane,
                // ActiveModel and LanesUsed as they were.
                if (sel.AwaitingSwitchConfirmation)
                {
                    AddNoticeUnlocked(NoticeKind.Info, $"Waiting for {sel.Lane.Route} to confirm the requested switch.");
                    CloseStreaming();
                    break;
                }
                ActiveLane = sel.Lane.Name;
                ActiveModel = sel.Lane.Model;
                // The execution id is cleared here and set again by the TurnStarted that follows
                // on this lane.
                _selectedRouteExecutionId = null;
                _observedModelRoutes = _observedModelRoutes.Append(new AgentModelRoute(sel.Lane.Name, sel.Lane.Provider, sel.Lane.Model, sel.Lane.ModelLocation, DateTime.UtcNow, "Selected for a turn")).TakeLast(12).ToArray();
                result.LanesUsed.Add(sel.Lane.Name);
                // Attempt 1 shows the plain label; any later attempt reads "Continuing on" with
                // the same label and route.
                AddNoticeUnlocked(NoticeKind.LaneSelected, sel.Attempt == 1 ? $"{sel.Lane.SelectionLabel} ({sel.Lane.Route})" : $"Continuing on {sel.Lane.SelectionLabel} ({sel.Lane.Route})");
                CloseStreaming();
                break;
            }

            case TurnStarted started:
                _selectedRouteExecutionId = started.TurnId;
                break;

            case CodingLaneNotice note:
                // Review/opinion lanes produce their own text; close any open
                // streaming entry so their output never lands inside the
                // worker's reply, and drop the worker's last tool's output
                // preview from the chrome so the assist lane's tool calls
                // show themselves instead.
                if (note.Lane is "Review" or "Opinions" or "Final pass")
                {
                    CloseStreaming();
                    _liveFocus = null;
                }
                AddNoticeUnlocked(NoticeKind.Info, $"{note.Lane}: {note.Message}", note.Details);
                break;

            case CodingLaneSkipped skipped:
                AddNoticeUnlocked(NoticeKind.Info, $"Skipping {skipped.Lane.SelectionLabel}: {skipped.Reason}");
                break;

            case CodingLaneHandOff handoff:
            {
                // Labels are compared ignoring case, so a hand-off to the same label reads as
                // continuing rather than switching.
                var notice = string.Equals(handoff.From.SelectionLabel, handoff.To.SelectionLabel, StringComparison.OrdinalIgnoreCase)
                    ? $"Continuing on {handoff.To.SelectionLabel} ({handoff.To.Route})."
                    : $"Switching from {handoff.From.SelectionLabel} to {handoff.To.SelectionLabel}.";
                AddNoticeUnlocked(NoticeKind.HandOff, notice, handoff.Reason);
                CloseStreaming();
                break;
            }

            // Exhaustion records the error and a notice but leaves any streaming entry open.
            case CodingLanesExhausted exhausted:
                result.Error = exhausted.Reason;
                AddNoticeUnlocked(NoticeKind.LanesExhausted, exhausted.Reason);
                break;

            // Text and reasoning deltas go to the open assistant entry, creating one tagged with
            // the current ActiveLane if none is open.
            case TextChunk t:
                Streaming().AppendText(t.Delta);
                break;

            case ReasoningChunk r:
                Streaming().AppendReasoning(r.Delta);
                break;

            case ToolCallStarted tc:
            {
                var entry = new ToolCallEntry
                {
                    ToolCallId = tc.ToolCallId,
                    ToolName = tc.ToolName,
                    InputJson = tc.Input.ToJsonString(),
                };
                // The call is tracked by id so input deltas and the completion can find its entry.
                _openTools[tc.ToolCallId] = entry;
                // The deep clone is what _liveFiles.Record receives on success. The cast yields
                // null when the input is not a JSON object.
                _openToolInputs[tc.ToolCallId] = tc.Input.DeepClone() as System.Text.Json.Nodes.JsonObject;
                // The live focus only changes when PlanTools recognizes the call; otherwise the
                // previous focus stays.
                if (PlanTools.FromNativeFocusCall(tc.ToolName, tc.Input) is { } liveAction)
                    _liveFocus = liveAction;
                AddEntry(entry);
                // The tool entry is added before the streaming text is closed, so text arriving
                // after the call opens a new assistant entry below the tool card.
                CloseStreaming();
                result.ToolCalls++;
                break;
            }

            case ToolCallInputDelta delta:
                // Deltas for an id with no open call are dropped.
                if (_openTools.TryGetValue(delta.ToolCallId, out var partial))
                    partial.InputJson += delta.JsonFragment;
                break;

            case ToolCallCompleted tc:
            {
                _completedToolCalls++;
                // The cloned input is removed whether or not the start was seen; without a start
                // it is null when passed to the recorder.
                _openToolInputs.Remove(tc.ToolCallId, out var toolInput);
                if (!_openTools.Remove(tc.ToolCallId, out var entry))
                {
                    // A completion without a matching start still gets an entry, so the result is
                    // shown and journaled.
                    entry = new ToolCallEntry { ToolCallId = tc.ToolCallId, ToolName = tc.ToolName };
                    AddEntry(entry);
                }
                entry.Result = tc.Result;
                entry.Elapsed = tc.Elapsed;
                entry.State = tc.IsError ? ToolCallState.Failed : ToolCallState.Succeeded;
                Journal(entry);
                if (!tc.IsError) _liveFiles.Record(tc.ToolName, toolInput, _activeWorkspaceRoot, DateTime.UtcNow);
                // Only successful mutating tools mark the workspace changed. The with-expression
                // replaces the evidence record with one that has SuccessfulWorkTool set.
                if (CodingTurnOrchestrator.MutatingToolIds.Contains(tc.ToolName) && !tc.IsError)
                {
                    result.WorkspaceChanged = true;
                    if (result.CompletionEvidence is { } evidence)
                        result.CompletionEvidence = evidence with { SuccessfulWorkTool = true };
                }
                break;
            }

            // This only sets a flag; nothing is posted to the conversation.
            case CodingOpinionsObtained:
                _jobOpinionsObtained = true;
                break;

            case CodingAcceptanceEvaluated accepted:
                _acceptance = accepted.Result;
                // Each check becomes "name: PASS" or "name: FAIL" followed by its evidence, and
                // checks are separated by blank lines.
                AddNoticeUnlocked(
                    accepted.Result.Status == CodingAcceptanceStatus.Failed ? NoticeKind.Error : NoticeKind.Info,
                    accepted.Result.Summary,
                    string.Join("\n\n", accepted.Result.Checks.Select(check => $"{check.Name}: {(check.Passed ? "PASS" : "FAIL")}\n{check.Evidence}")));
                break;

            case CodingTurnProgress progress:
                _elapsed = progress.Elapsed;
                // A progress event without a token count keeps the last known count.
                _reportedTokens = progress.ReportedTokens ?? _reportedTokens;
                _phase = progress.Phase;
                // During review or opinion phases the status shows the assist lane's model and
                // drops the parent's focus.
                if (IsAuxiliaryAssistancePhase(progress.Phase))
                {
                    _phaseModel = string.IsNullOrWhiteSpace(progress.Lane) ? null : progress.Lane;
                    _liveFocus = null; // show what the assist lane is doing, not the parent's last tool output
                    CloseStreaming();
                }
                else
                {
                    _phaseModel = null;
                }
                break;

            case TurnUsageReported ids:
                ObserveRouteUsage(ids);
                // Estimated usage is left out of the token total but its cost is still added. 100
                // input plus 50 output on a total of 1000 gives 1150.
                if (!ids.Estimated)
                    _reportedTokens = (_reportedTokens ?? 0) + ids.InputTokens + ids.OutputTokens;
                if (ids.CostUsd is { } usd) _reportedCost = (_reportedCost ?? 0m) + usd;
                break;

            case WorkingContextCompactionStarted started:
            {
                var reason = started.Reason == WorkingContextCompactionReason.UserRequested
                    ? "Compacting the conversation context as you asked..."
                    : "Compacting conversation context...";
                AddNoticeUnlocked(NoticeKind.Compaction, reason);
                // The hooks run in the background, so the compaction is not held back waiting on
                // them.
                RunHookInBackground(() => RunPreCompactHooksAsync(started.Reason));
                break;
            }

            // Only a compaction the user asked for posts a completion notice.
            case WorkingContextCompactionCompleted compacted when compacted.Reason == WorkingContextCompactionReason.UserRequested:
                AddNoticeUnlocked(
                    NoticeKind.Compaction,
                    compacted.Applied
                        ? $"Context compacted: {compacted.OriginalCharacters:N0} → {compacted.CompactedCharacters:N0} characters of working history."
                        : "Nothing to compact yet: the conversation is still short enough to send in full.");
                break;

            case TurnCompleted done:
            {
                // Streaming() creates an entry if nothing streamed, so the final text always lands
                // somewhere.
                var entry = Streaming();
                // The streamed text is replaced only when the event says so or when nothing was
                // streamed; otherwise the streamed text stands.
                if (done.ReplacesStreamedText || entry.Text.Length == 0)
                    entry.ReplaceText(done.FinalText);
                entry.IsStreaming = false;
                entry.Duration = done.Duration;
                entry.LaneName = ActiveLane;
                Journal(entry);
                result.FinalText = done.FinalText;
                result.Completed = true;
                // _streaming is cleared directly rather than through CloseStreaming, because the
                // entry was already journaled just above.
                _streaming = null;
                _phaseModel = null;
                _liveFocus = null;
                break;
            }

            // An error closes the streaming entry. Abandonment below sets Cancelled and leaves it
            // open.
            case TurnErrored err:
                result.Error = err.Message;
                AddNoticeUnlocked(NoticeKind.Error, err.Message, err.Details);
                CloseStreaming();
                _phaseModel = null;
                _liveFocus = null;
                break;

            case TurnAbandoned abandoned:
                result.Cancelled = true;
                AddNoticeUnlocked(NoticeKind.Cancelled, abandoned.Reason);
                _phaseModel = null;
                _liveFocus = null;
                break;
        }
    }

    /// <summary>
    /// Prefixes are compared ignoring case: "reviewing diff" matches, while null or "" does not.
    /// </summary>
    private static bool IsAuxiliaryAssistancePhase(string? phase)
        => phase is { Length: > 0 }
           && (phase.StartsWith("Reviewing", StringComparison.OrdinalIgnoreCase)
               || phase.StartsWith("Getting opinion", StringComparison.OrdinalIgnoreCase)
               || phase.StartsWith("Selecting review", StringComparison.OrdinalIgnoreCase));

    private void CloseStreaming()
    {
        if (_streaming is null) return;
        _streaming.IsStreaming = false;
        // An empty entry is not journaled, but it stays in the entry list it was added to.
        if (_streaming.Text.Length > 0 || _streaming.Reasoning.Length > 0)
            Journal(_streaming);
        _streaming = null;
    }

    private AssistantEntry Streaming()
    {
        // The lane name is fixed when the entry is created; a later lane change does not alter it.
        if (_streaming is null) { _streaming = new AssistantEntry { LaneName = ActiveLane }; AddEntry(_streaming); }
        return _streaming;
    }

    /// <summary>
    /// Adds the route that reported usage to the observed routes (the 12 most recent), unless it
    /// is the route observed last. Called under <c>_gate</c>.
    /// </summary>
    private void ObserveRouteUsage(TurnUsageReported usage)
    {
        // Only the last route is compared, so usage on A, B, then A adds three routes. The new
        // route records the current ActiveLane.
        if (_observedModelRoutes.LastOrDefault() is { } last && last.Provider == usage.Provider && last.Model == usage.Model)
            return;
        _observedModelRoutes = _observedModelRoutes.Append(new AgentModelRoute(ActiveLane, usage.Provider, usage.Model, CodingModelLocation.Unknown, DateTime.UtcNow, "Reported usage on this route")).TakeLast(12).ToArray();
    }

    /// <summary>The PreCompact hooks, told whether the user asked for the compaction ("manual") or it came on its own ("auto").</summary>
    private Task<IReadOnlyList<string>> RunPreCompactHooksAsync(WorkingContextCompactionReason reason) =>
        MileVan.Hosting.Extensions.MileVanTurnHooks.PreCompactAsync(
            _services, ConversationId, reason == WorkingContextCompactionReason.UserRequested ? "manual" : "auto");
}

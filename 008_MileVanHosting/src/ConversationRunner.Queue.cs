using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Skills.Models;
using MileVan.Hosting.Improvement;

namespace MileVan.Hosting;

/// <summary>
/// The local surface for a named real-time conversation lane.
/// </summary>
public sealed partial class ConversationRunner
    : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Sends an agent report as a continuation turn while the queue runs
    /// and no unfinished goal owns the conversation.
    /// </summary>
    public bool TrySendAgentReport(string text, string laneName, CodingPermissionMode permissionMode = CodingPermissionMode.Default, bool? allowHandOff = null, string? modelOverride = null, TurnOrigin? origin = null)
    {
        lock (_gate)
        {
            if (_queuePaused || _runningGoal)
            {
                return false;
            }
            var goal = _goal;
            if (goal is not null && !GoalEnded(goal))
            {
                return false;
            }
            // No intake event is registered; never wait on a local task
            // that no caller retains or can observe.
            return TrySendCore(
                text,
                laneName,
                permissionMode,
                allowHandOff,
                modelOverride,
                isContinuation: true,
                attachments: null,
                origin: origin);
        }
    }

    /// <summary>
    /// Starts the same running-state admission as
    /// <see cref="TrySendAgentReport"/>, then awaits local durable intake
    /// of that one registered report.
    /// </summary>
    /// <returns>
    /// True after the report reached the durable local transcript; false
    /// when the same admission or intake preflight rejected it.
    /// </returns>
    public async Task<bool> SendAgentReportAsync(
        string text,
        string laneName,
        CodingPermissionMode permissionMode,
        bool? allowHandOff,
        string? modelOverride,
        TurnOrigin? origin,
        CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the sender's code after the await from running
        // inline on the turn task's thread when intake completes there.
        var intake = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_queuePaused || _runningGoal)
            {
                return false;
            }
            var goal = _goal;
            if (goal is not null && !GoalEnded(goal))
            {
                return false;
            }
            // TrySendCore takes _gate again while this method holds it. C# locks are reentrant, so
            // the admission check and the send happen as one step with no other thread in between.
            if (!TrySendCore(
                text,
                laneName,
                permissionMode,
                allowHandOff,
                modelOverride,
                isContinuation: true,
                attachments: null,
                origin: origin,
                reportIntake: intake))
            {
                return false;
            }
        }
        // Cancelling ct only stops this wait, not the turn. A turn that ends before durable intake
        // fails the wait with the IOException set in the turn's finally.
        await intake.Task.WaitAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// One authority for fresh turns, activated queued turns, bounded
    /// steering, and objective progress.
    /// </summary>
    private bool TrySendCore(
        string text,
        string laneName,
        CodingPermissionMode permissionMode,
        bool? allowHandOff,
        string? modelOverride,
        bool isContinuation,
        IReadOnlyList<CodingAttachment>? attachments,
        TurnOrigin? origin,
        CodingContinuationContext? continuation = null,
        // The model does not choose to begin an objective. A protected
        // press starts one only here, under the same idle ownership check
        // as a turn.
        bool startGoal = false,
        // A press names its goal so the worker starts only that one.
        Guid? goalId = null,
        TaskCompletionSource? reportIntake = null,
        bool fromQueue = false,
        bool localInferenceOnly = false,
        string? logicalRunId = null,
        IdeDocumentContext? editorDocument = null,
        ContextSelection? contextSelection = null)
    {
        // A blank prompt is rejected before any turn state is touched.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        lock (_gate)
        {
            if (_disposed || AwaitingSavedHistory || _savingPlan || _running || _undoing || _forking)
            {
                return false;
            }
            // TryEnter claims visibility and runtime occupancy together.
            var runAdmission = _runAdmission.TryEnterTurn();
            if (runAdmission is null)
            {
                return false;
            }
            // A fresh prompt with nothing queued unpauses the queue. Continuations and non-empty
            // queues keep the pause the user set.
            if (!isContinuation && _queue.Count == 0)
            {
                _queuePaused = false;
            }

            // _running was false above, so the previous turn's source belongs to a turn that has
            // already ended.
            _turnCts?.Dispose();
            _turnCts = new CancellationTokenSource();
            // A new turn starts uncommitted, so Cancel can stop it again.
            _completionCommitted = false;
            // The token is read here so the closure never sees a later _turnCts.
            var ct = _turnCts.Token;
            _running = true;
            // A goal start arms its runner before the turn task runs, so
            // the surface never draws a plain turn as a goal;
            // _jobIsGoal keeps the mark until the turn banks.
            _runningGoal = startGoal || goalId.HasValue;
            _jobIsGoal = _runningGoal;
            _runtimeHandoffEligible =
                origin is null || origin.Metadata?.ContainsKey(HostContinuationMetadata) == true;
            if (startGoal)
            {
                _goal = null;
            }
            _turnSequence++;
            _savedRouteSwitches = RouteSwitches;
            _activeRouteSwitch = new AgentRouteSwitch(
                logicalRunId ?? Guid.NewGuid().ToString("N"),
                SaveRouteSwitchAsync,
                NotifyRouteSwitch);
            // The survivability domain counts the task this host actually
            // started, not a replayed envelope. A queue activation
            // preserved an honestly enqueued envelope at admission; replacing
            // it here would overwrite that generation.
            if (!fromQueue)
            {
                _runtimeHandoffGeneration += 1;
            }
            // A fresh task brief waits for local-intent classification.
            // A continuation already carries its stable original objective,
            // so its prompts inherit that objective's local-only classification.
            _jobRequest = null;
            if (!isContinuation)
            {
                _jobAssistance = null;
                _jobOpinionsObtained = false;
            }
            _jobLocalInferenceOnly =
                localInferenceOnly ||
                (isContinuation && _jobLocalInferenceOnly);
            // The task is started with CancellationToken.None so it always runs and its finally
            // blocks always execute. A pre-cancelled start would never release the run admission
            // and would leave a report sender waiting on intake forever.
            _turnTask = Task.Run(async () =>
            {
                var owner = BindTaskOwner();
                try
                {
                    using var admission = runAdmission;
                    try
                    {
                        await RunTurnAsync(
                                text,
                                laneName,
                                permissionMode,
                                allowHandOff,
                                modelOverride,
                                isContinuation,
                                attachments?.ToArray() ?? Array.Empty<CodingAttachment>(),
                                ct,
                                origin,
                                continuation,
                                startGoal,
                                goalId,
                                reportIntake,
                                editorDocument,
                                contextSelection)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        // Successful durable intake completes the report-sender's
                        // awaiter before this returns. No-op after success; failure,
                        // cancellation, or an exception ahead of intake reports an
                        // honest rejection instead of making a sender wait forever. Keep
                        // this inside the admission scope.
                        reportIntake?.TrySetException(new IOException(
                            "The report did not reach durable intake."));
                    }
                }
                finally
                {
                    owner?.Dispose();
                }
            }, CancellationToken.None); // the turn owns (and disposes) its source
            // True means the turn was admitted and scheduled, not that it finished.
            return true;
        }
    }

    /// <summary>
    /// Stops the current turn. Safe when idle. The queue stays paused and
    /// queued prompts are kept, so the surface can resume or discard them.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Increasing _stopGeneration lets in-flight work tell that a stop happened after it
            // started.
            _stopGeneration++;
            _activeRouteSwitch?.Close(discardPending: true);
            // Clearing this keeps the now-paused queue from letting a steering item through.
            _resumeSteering = false;
            _queuePaused = true;
            // A stop arriving after final work committed must not
            // turn completed publication into a recoverable cancelled
            // envelope. Before that boundary it still stops all active work.
            if (!_completionCommitted)
            {
                _turnCts?.Cancel();
            }
        }
        // This runs outside _gate because it takes the gate itself and raises Changed.
        DeclinePendingQuestions();
    }

    /// <summary>
    /// Removes a queued item by display index. Compatibility overload:
    /// resolves the stable identity under the gate and delegates, so an
    /// intervening snapshot swap cannot point the removal at a different
    /// prompt.
    /// </summary>
    public Task RemoveQueued(int index)
        => RemoveQueuedAsync(index);

    public async Task RemoveQueuedAsync(int index)
    {
        string? id;
        lock (_gate)
        {
            // An index out of range resolves to no id, and the call does nothing.
            id = index >= 0 && index < _queue.Count ? _queue[index].Id : null;
        }
        if (id is not null)
        {
            // The gate is released before this call. If the item disappears meanwhile, the
            // id-based removal simply returns false.
            await RemoveQueuedAsync(id).ConfigureAwait(false);
        }
    }

    public Task<bool> RemoveQueuedAsync(string id)
        => ChangeQueuedAsync(id, null);

    /// <summary>Edits a queued prompt in place, preserving its queue position.</summary>
    public async Task<bool> UpdateQueuedAsync(string id, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Only disposal is checked again later, in ChangeQueuedAsync. Intake is awaited, so it
        // cannot run under the gate.
        lock (_gate)
        {
            // Recovery state has its own confirmation and replacement path.
            if (_disposed || AwaitingSavedHistory)
            {
                return false;
            }
        }
        (string Text, bool LocalInferenceOnly) protection;
        try
        {
            protection = await ProtectQueuedPromptAsync(text).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Protection failed before any queue change, so nothing needs restoring.
            AddNotice(NoticeKind.Error,
                "Could not protect the edited prompt. The queued message was not changed.");
            Changed?.Invoke();
            return false;
        }
        return await ChangeQueuedAsync(id, protection.Text, protection.LocalInferenceOnly).ConfigureAwait(false);
    }

    private async Task<(string Text, bool LocalInferenceOnly)> ProtectQueuedPromptAsync(string text)
    {
        var workspaces = _services.GetService<WorkspaceSessionCatalog>();
        // || binds looser than &&, so an ambient Required flag skips the catalog query. A missing
        // catalog means local-only is not required.
        var localRequired = LocalInferenceTaskScope.Required ||
            workspaces is not null && await workspaces
                .RequiresLocalInferenceAsync(ConversationId)
                .ConfigureAwait(false);
        // The scope covers the secret intake only. The returned flag lets the caller mark the
        // edited item local-only as well.
        using var inference = LocalInferenceTaskScope.Enter(localRequired);
        return (
            await IntakeSecretsAsync(text, CancellationToken.None, overwriteExisting: true)
                .ConfigureAwait(false),
            localRequired);
    }

    /// <summary>
    /// Shared edit/remove finisher. Host work admission, queue control,
    /// and queue state make "changed" one exact snapshot, so the surface
    /// can never show a different queue than the one it acted on.
    /// </summary>
    private async Task<bool> ChangeQueuedAsync(
        string id,
        string? replacement,
        bool localInferenceOnly = false)
    {
        // Survivability remains a superset of this queue work, but
        // correctness cannot borrow it. The control gate behind is the
        // actual snapshot authority and covers survivability-disabled
        // hosts too.
        using var admission = RuntimeWork is null
            ? null
            : await RuntimeWork.EnterAsync().ConfigureAwait(false);
        // Order is runtime admission first, then the queue control gate. Both are released only
        // after the write and any restore, so no other change can see a half-applied queue.
        await _queueControlGate.WaitAsync().ConfigureAwait(false);
        // A null original and an index of -1 tell the catch block that memory was never changed,
        // so there is nothing to restore.
        QueuedTurn? original = null;
        var index = -1;
        lock (_gate)
        {
            // While _queueMutations is above zero, StartNextQueued returns early. This stops a
            // queued item from being taken while its edit or removal is not yet saved. It is
            // incremented before the try so the decrement in finally always pairs with it.
            _queueMutations++;
        }
        try
        {
            lock (_gate)
            {
                index = _queue.FindIndex(q => q.Id == id);
                // Returning here still runs finally, which raises Changed and tries to start the
                // next item.
                if (_disposed || index < 0)
                {
                    return false;
                }
                original = _queue[index];
                if (replacement is null)
                {
                    _queue.RemoveAt(index);
                }
                else
                {
                    // The local-only flag is ORed, so an edit can add the restriction but never
                    // remove it.
                    _queue[index] = original with
                    {
                        Text = replacement,
                        LocalInferenceOnly = original.LocalInferenceOnly || localInferenceOnly
                    };
                }
            }
            await PersistAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            // Do not publish an in-memory edit or removal whose durable
            // write failed. If the memory mutation already occurred,
            // restore it before releasing the control gate, and hold the
            // queue paused until the user re-reads it.
            lock (_gate)
            {
                if (original is not null)
                {
                    // RemoveAll drops the edited copy, or nothing after a removal, before the
                    // original goes back. Math.Min covers a queue that shrank meanwhile: an item
                    // from index 3 in a queue now holding 2 goes back at index 2, the end.
                    _queue.RemoveAll(q => q.Id == id);
                    _queue.Insert(Math.Min(index, _queue.Count), original);
                }
                _queuePaused = true;
            }
            AddNotice(NoticeKind.Error,
                "Could not save the queue change. The original prompt is still queued and paused.");
            return false;
        }
        finally
        {
            lock (_gate)
            {
                // The decrement must come before StartNextQueued, or that call would still see a
                // mutation in progress and start nothing.
                _queueMutations--;
            }
            _queueControlGate.Release();
            Changed?.Invoke();
            StartNextQueued();
        }
    }

    /// <summary>
    /// Sends a prompt to let the agent fix its direction: already queued
    /// prompts skip ahead, or the current task is stopped and resumed
    /// against the execution made so far. Identical to a queued prompt
    /// while idle, which resumes the queue immediately.
    /// </summary>
    public Task<bool> SteerAsync(string text, string laneName, CodingPermissionMode permissionMode = CodingPermissionMode.Default, bool? allowHandOff = null, string? modelOverride = null, IReadOnlyList<CodingAttachment>? attachments = null)
        => SteerCoreAsync(text, laneName, permissionMode, allowHandOff, modelOverride, queuedId: null, attachments);

    /// <summary>
    /// Promotes one queued prompt to steering, identified by its stable
    /// id, which stays correct while another prompt is queued or
    /// steering concurrently.
    /// </summary>
    public async Task<bool> SteerQueuedAsync(string id)
    {
        QueuedTurn? queued;
        lock (_gate)
        {
            queued = _queue.FirstOrDefault(q => q.Id == id);
        }
        return queued is not null
            && await SteerCoreAsync(queued.Text, queued.Lane, queued.Mode, queued.AllowHandOff, queued.ModelOverride, id, queued.Attachments).ConfigureAwait(false);
    }

    /// <summary>
    /// Resumes the queue after pausing or stopping. Queued prompts keep
    /// their order, so the next one starts. Does nothing while a turn is
    /// running or the queue is empty.
    /// </summary>
    public async Task ResumeQueueAsync()
    {
        // This external user action queues its durable publication
        // behind any in-progress work.
        using var admission = RuntimeWork is null
            ? null
            : await RuntimeWork.EnterAsync().ConfigureAwait(false);
        lock (_gate)
        {
            // Not while history is unloaded: queued formerly durable work
            // stays paused until the recovery choice completes.
            if (_disposed || AwaitingSavedHistory)
            {
                return;
            }
            // A turn another path is still unwinding owns lifecycle truth;
            // resume then simply observes the queue when that turn releases.
            if (_running)
            {
                return;
            }
            // The queue is unpaused before the save, so the saved state records it as running. The
            // catch puts the pause back.
            _queuePaused = false;
        }
        try
        {
            await PersistAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Resuming a paused queue touches no goal or transcript, so a
            // record that cannot be flushed is not a corrupted conversation:
            // the queued items are kept in memory and the queue stays
            // paused, so disk and memory never diverge.
            lock (_gate)
            {
                _queuePaused = true;
            }
            AddNotice(NoticeKind.Error,
                "Could not save the resumed queue. No queued work was started. Check the data folder and retry.");
            Changed?.Invoke();
            return;
        }
        // Queued work starts only after the resumed state was saved.
        StartNextQueued();
    }

    /// <summary>
    /// Resumes a task interrupted by the budget. Returns false when the
    /// conversation holds no interrupted work.
    /// </summary>
    public bool ContinueInterruptedWork(string laneName, CodingPermissionMode permissionMode, bool? allowHandOff, string? modelOverride = null)
    {
        // An unfinished /goal owns interruption recovery; resume it instead
        // of re-running the one task that happened to be in flight.
        if (HasUnfinishedGoal)
        {
            return ResumeGoal(laneName, permissionMode, allowHandOff, modelOverride);
        }
        string? task;
        lock (_gate)
        {
            // The state is an exact string compare. A running turn already owns the job, so it
            // cannot be resumed.
            if (_jobState != "Interrupted" || _disposed || _running)
            {
                return false;
            }
            task = _jobRequest;
        }
        if (task is null)
        {
            return false;
        }
        // Without a saved continuation, the task is resumed with an empty prompt list.
        var context = _jobContinuation ?? new CodingContinuationContext(task, Array.Empty<string>());
        // The checks above are not held across this call. TrySendCore repeats its own under the
        // gate.
        return TrySendCore(
            CodingContinuationPrompt.Resume(context),
            laneName,
            permissionMode,
            allowHandOff,
            modelOverride,
            isContinuation: true,
            attachments: _jobAttachments,
            origin: null,
            continuation: context);
    }

    /// <summary>
    /// Starts the next queued turn when the queue is running and the runner
    /// is idle. A paused queue only lets a front steering prompt through
    /// when steering was explicitly requested.
    /// </summary>
    private void StartNextQueued()
    {
        lock (_gate)
        {
            if (_disposed || _running || _undoing || _forking || _queueMutations > 0 || _queue.Count == 0)
            {
                return;
            }
            // A paused queue lets only a steering item at the front through, and only while
            // _resumeSteering is set.
            if (_queuePaused && (!_resumeSteering || !_queue[0].IsSteering))
            {
                return;
            }
            var queued = _queue[0];
            // A steering item resumes against a continuation. Without a saved one, it builds a
            // context from the original task, or the fixed fallback text, with the queued text as
            // the only prompt.
            var resume = queued.IsSteering ? queued.Continuation
                ?? new CodingContinuationContext(queued.OriginalTask ?? "Inspect the saved conversation.", new[] { queued.Text }) : null;
            var prompt = resume is null ? queued.Text : CodingContinuationPrompt.Resume(resume);
            // Called under _gate, which is reentrant. The item leaves the queue only after the
            // turn was admitted, so a rejected start leaves it at the front.
            if (!TrySendCore(prompt, queued.Lane, queued.Mode, queued.AllowHandOff, queued.ModelOverride, queued.IsSteering, queued.Attachments,
                    origin: null, continuation: resume, goalId: queued.GoalId, fromQueue: true, localInferenceOnly: queued.LocalInferenceOnly))
            {
                return;
            }
            // The item is removed only after a successful start, and the steering request is used
            // up with it.
            _queue.RemoveAt(0);
            _resumeSteering = false;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Answers a pending permission request. A permanent grant is narrowed
    /// to this conversation; a denial carries no grant scope.
    /// </summary>
    public void Respond(string requestId, bool approved, PermissionGrantScope scope = PermissionGrantScope.Once)
    {
        TryRespond(requestId, approved, scope);
    }

    private bool TryRespond(string requestId, bool approved, PermissionGrantScope scope)
    {
        // A permanent grant is narrowed to Session, and any denial is forced to Once. Denying with
        // Always gives Once, and the entry stores no scope.
        if (scope == PermissionGrantScope.Always)
        {
            scope = PermissionGrantScope.Session;
        }
        if (!approved)
        {
            scope = PermissionGrantScope.Once;
        }
        lock (_gate)
        {
            var entry = _disposed
                ? null
                : _entries.OfType<PermissionEntry>().FirstOrDefault(p => p.RequestId == requestId);
            // The entry is updated only after the broker accepted the answer. The pending check
            // comes first, so a request that was already answered never reaches the broker.
            if (entry is null || !entry.IsPending || _broker?.TryRespond(requestId, approved, scope) != true)
            {
                return false;
            }
            entry.Approved = approved;
            entry.Scope = approved ? scope : null;
            Journal(entry);
        }
        // This is raised outside _gate, after the journal entry.
        NotifyRouteSwitch();
        return true;
    }

    /// <summary>Answers a pending question with free text and/or selected options.</summary>
    public bool AnswerQuestion(string requestId, string? text, IReadOnlyList<string>? selected)
    {
        var answer = UserAnswer.From(text, selected);
        lock (_gate)
        {
            var entry = _disposed
                ? null
                : _entries.OfType<QuestionEntry>().FirstOrDefault(q => q.RequestId == requestId);
            // The question service must accept the answer before the entry changes.
            if (entry is null || !entry.IsPending || _questions?.Answer(requestId, answer) != true)
            {
                return false;
            }
            entry.Answered = answer.Answered;
            entry.Answer = answer.Text;
            entry.Selected = answer.Selected;
            Journal(entry);
        }
        NotifyRouteSwitch();
        return true;
    }

    /// <summary>
    /// A decline is an answer with no text and no selection.
    /// </summary>
    public bool DeclineQuestion(string requestId)
        => AnswerQuestion(requestId, null, null);

    /// <summary>Marks every pending question as unanswered and releases its waiters.</summary>
    private void DeclinePendingQuestions()
    {
        List<QuestionEntry> pending;
        lock (_gate)
        {
            // ToList takes a snapshot, so the count checked after the lock matches what was
            // journaled.
            pending = _entries.OfType<QuestionEntry>().Where(q => q.IsPending).ToList();
            foreach (var entry in pending)
            {
                entry.Answered = false;
                Journal(entry);
            }
        }
        // This releases the service's waiters for this conversation even when no entry was
        // pending.
        _questions?.ClearConversation(ConversationId);
        if (pending.Count > 0)
        {
            Changed?.Invoke();
        }
    }

    private void OnQuestionRequested(PendingUserQuestion question)
    {
        // Question events from other conversations are ignored. Ids are compared ordinally.
        if (!string.Equals(question.ConversationId, ConversationId, StringComparison.Ordinal))
        {
            return;
        }
        lock (_gate)
        {
            AddEntry(new QuestionEntry
            {
                RequestId = question.RequestId,
                Question = question.Request.Question,
                Context = question.Request.Context,
                Options = question.Request.Options
                    .Select(o => new QuestionOption(o.Label, o.Description))
                    .ToList(),
                AllowMultiple = question.Request.AllowMultiple,
                AllowFreeText = question.Request.AllowFreeText
            });
        }
        Changed?.Invoke();
    }

    /// <summary>Revokes a conversation-wide grant that has not been revoked yet.</summary>
    public bool RevokePermission(string requestId)
    {
        lock (_gate)
        {
            var entry = _disposed
                ? null
                : _entries.OfType<PermissionEntry>().FirstOrDefault(p => p.RequestId == requestId);
            // Only Session grants can be revoked, and only once. Because Always becomes Session,
            // this covers every lasting approval.
            if (entry is null || entry.Scope != PermissionGrantScope.Session || entry.GrantRevoked)
            {
                return false;
            }
            entry.GrantRevoked = true;
            Journal(entry);
        }
        // The broker is told after the entry is journaled, outside the gate.
        _broker?.RevokeGrant(requestId);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Clears the visible transcript and context history, then journals a
    /// clear marker with the stored transcript length.
    /// </summary>
    public void ClearTranscript()
    {
        // TryEnter does not wait. A host busy with other work skips the clear without any message.
        using var admission = RuntimeWork?.TryEnter();
        if (RuntimeWork is not null && admission is null)
        {
            return;
        }
        lock (_gate)
        {
            if (_disposed || AwaitingSavedHistory || _forking || _clearing)
            {
                return;
            }
            // _clearing stops a second clear from starting until this one's finally resets it.
            _clearing = true;
        }
        try
        {
            // Waiters in the broker and question service are cleared before the entries they point
            // to.
            _broker?.ClearConversation(ConversationId);
            _questions?.ClearConversation(ConversationId);
            lock (_gate)
            {
                ClearContextHistoryUnlocked();
                ResetEntries(Array.Empty<TranscriptEntry>());
                // Interlocked.Read gives an untorn 64-bit count. Events produced up to this point
                // are marked as cleared.
                _clearedThroughEvent = Interlocked.Read(ref _producedEvents);
                _streaming = null;
            }
            var transcripts = _services.GetService<IAgentSessionStore>();
            EnqueueJournal(async () =>
            {
                // If there is no store or the load fails, the marker still goes in with a count of
                // 0.
                var count = 0;
                if (transcripts is not null)
                {
                    try
                    {
                        var messages = await transcripts
                            .LoadAsync(ConversationId, CancellationToken.None)
                            .ConfigureAwait(false);
                        count = messages.Count;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not read the transcript length for the clear marker of {Conversation}.", ConversationId);
                    }
                }
                _journal.AppendClear(ConversationId, count);
            }, "the transcript clear");
            Changed?.Invoke();
        }
        finally
        {
            lock (_gate)
            {
                _clearing = false;
            }
        }
    }

    /// <summary>
    /// Only errors, failed tool calls and tool starts with a decline reason produce diagnostics.
    /// All other events add nothing.
    /// </summary>
    private static void CollectDiagnostic(TurnEvent evt, List<TurnDiagnostic> diagnostics)
    {
        switch (evt)
        {
            case TurnErrored errored:
                diagnostics.Add(new TurnDiagnostic(TurnDiagnosticKind.ErrorText, errored.Message, errored.Details, null, null));
                break;
            case ToolCallCompleted completed:
                if (completed.IsError)
                {
                    diagnostics.Add(new TurnDiagnostic(TurnDiagnosticKind.ToolError, completed.Result, null, null, completed.ToolName));
                }
                break;
            case ToolCallStarted started:
                var reason = SelfImprovementCapture.DeclineReason(started.ToolName, started.Input);
                if (reason is not null)
                {
                    diagnostics.Add(new TurnDiagnostic(TurnDiagnosticKind.Decline, reason, null, null, null));
                }
                break;
        }
    }
}

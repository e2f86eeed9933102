using System.Threading.Channels;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Engagement;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// The turn itself: the message protected and expanded, the job saved as Running before any agent
/// action, the orchestrator's events applied in order, and the outcome saved; with the saved job,
/// the plan-mode save and the route switches of the running turn.
/// </summary>
public sealed partial class ConversationRunner
{
    /// <summary>True while the runner is open and no stop has come since it was created; work
    /// handed off at the runner's birth checks it before it acts.</summary>
    internal Func<bool> RuntimeHandoffBirthControlFence { get; }

    /// <summary>Every saved route switch: those of earlier turns, then the running turn's.</summary>
    public IReadOnlyList<RouteSwitchReceipt> RouteSwitches
    {
        get
        {
            lock (_gate)
                return _activeRouteSwitch is { } active ? [.. _savedRouteSwitches, .. active.Receipts] : _savedRouteSwitches;
        }
    }

    /// <summary>The turn the latest route switches belong to: the current or last turn, else the saved one.</summary>
    public string? LastRouteSwitchTurnId { get { lock (_gate) return _activeRouteSwitch?.TurnId ?? _savedRouteSwitchTurnId; } }

    /// <summary>The running turn a route switch can still be asked for; null when no chat turn runs.</summary>
    public string? ActiveRouteSwitchTurnId
    {
        get { lock (_gate) return _running && _editActivity is null && _turnCts?.IsCancellationRequested != true ? _activeRouteSwitch?.TurnId : null; }
    }

    /// <summary>Asks the running turn <paramref name="turnId"/> to move to another route. The request
    /// is saved with the job before it counts; a request for a turn that is not running is rejected.</summary>
    public Task<RouteSwitchReceipt> RequestRouteSwitchAsync(
        string turnId, string requestId, string laneName, string? provider, string model)
    {
        AgentRouteSwitch? active;
        lock (_gate)
            active = !_disposed && _running && _activeRouteSwitch?.TurnId == turnId ? _activeRouteSwitch : null;
        return active is null
            ? Task.FromResult(new RouteSwitchReceipt(turnId, requestId, laneName, provider, model,
                RouteSwitchStatus.Rejected, "That turn is no longer running."))
            : active.RequestAsync(requestId, laneName, provider, model);
    }

    /// <summary>Makes a route switch request durable: the job, which lists the turn's receipts, is saved.</summary>
    private Task SaveRouteSwitchAsync(RouteSwitchReceipt receipt) => PersistAsync();

    /// <summary>Tells the surface that a route switch, an answer or a starting route changed.</summary>
    internal void NotifyRouteSwitch() => Changed?.Invoke();

    /// <summary>Saves the job as it now stands.</summary>
    private Task PersistAsync() => PublishJournalAsync(null);

    /// <summary>
    /// Saves a plan-mode change with the job before it takes effect; <paramref name="command"/> names
    /// the control operation that asked for it. Saves run one after another, and no turn starts while
    /// one is in progress.
    /// </summary>
    private Task SavePlanModeAsync(bool enabled, Guid? command)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var previous = _planSave ?? Task.CompletedTask;
            return _planSave = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); }
                catch (Exception) { }
                lock (_gate)
                {
                    if (_planMode == enabled) return;
                    _savingPlan = true;
                }
                try { await PublishJournalAsync(enabled, command).ConfigureAwait(false); }
                finally { lock (_gate) _savingPlan = false; }
                Changed?.Invoke();
            });
        }
    }

    /// <summary>Stops the running turn to continue it with a correction (see <see cref="QueueSteeringAsync"/>).</summary>
    private Task<bool> SteerCoreAsync(string text, string laneName, CodingPermissionMode permissionMode, bool? allowHandOff,
        string? modelOverride, string? queuedId, IReadOnlyList<CodingAttachment>? attachments)
        => QueueSteeringAsync(text, laneName, modelOverride, permissionMode, allowHandOff, queuedId, attachments);

    /// <summary>Checked just before the star-invitation eligibility is written: a transcript that was
    /// closed or cleared since the turn ended no longer holds the saved work, so the write stops.</summary>
    private void TranscriptRetentionChanged()
    {
        lock (_gate)
            if (_disposed || _clearing || _entries.Count == 0)
                throw new InvalidOperationException("The task transcript changed before the invitation was recorded.");
    }

    private async Task RunTurnAsync(
        string text, string laneName, CodingPermissionMode permissionMode, bool? allowHandOff, string? modelOverride,
        bool isContinuation, IReadOnlyList<CodingAttachment> attachments, CancellationToken ct,
        TurnOrigin? origin, CodingContinuationContext? continuation, bool startGoal, Guid? goalId,
        TaskCompletionSource? reportIntake, IdeDocumentContext? editorDocument, ContextSelection? contextSelection)
    {
        var result = new TurnResult { CompletionEvidence = new CodingCompletionEvidence() };
        var started = DateTime.UtcNow;
        var catalog = _services.GetService<WorkspaceSessionCatalog>();
        string message;
        bool localOnly;
        try
        {
            // A task bound to local models keeps every prompt of its job there.
            lock (_gate) localOnly = _jobLocalInferenceOnly;
            localOnly = localOnly || LocalInferenceTaskScope.Required || catalog is not null
                && await catalog.RequiresLocalInferenceAsync(ConversationId, ct).ConfigureAwait(false);
            using var inference = LocalInferenceTaskScope.Enter(localOnly);
            // A new prompt may replace stored secrets; a continuation only re-protects text that was
            // already stored.
            message = await IntakeSecretsAsync(text, ct, overwriteExisting: !isContinuation).ConfigureAwait(false) ?? text;
            if (isContinuation)
            {
                lock (_gate)
                    continuation ??= _jobContinuation ?? new CodingContinuationContext(_jobRequest ?? message, Array.Empty<string>());
                var original = await IntakeSecretsAsync(continuation.OriginalRequest, ct, overwriteExisting: false).ConfigureAwait(false)
                    ?? continuation.OriginalRequest;
                var updates = new List<string>();
                foreach (var update in continuation.Updates)
                    updates.Add(await IntakeSecretsAsync(update, ct, overwriteExisting: false).ConfigureAwait(false) ?? update);
                continuation = new CodingContinuationContext(original, updates);
            }
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            AddNotice(NoticeKind.Cancelled, "Stopped.");
            await FinishTurnAsync(result).ConfigureAwait(false);
            return;
        }
        catch (Exception)
        {
            result.Error = "Could not protect credentials. Your message was not sent. Retry or save credentials in Settings.";
            _logger.LogWarning("Secret intake failed for {Conversation}; message was not sent.", ConversationId);
            AddNotice(NoticeKind.Error, result.Error);
            await FinishTurnAsync(result).ConfigureAwait(false);
            return;
        }

        var laneMessage = message;
        IReadOnlyList<ContextSourceView> sources = Array.Empty<ContextSourceView>();
        if (!isContinuation)
        {
            PromptHookResult hook;
            try
            {
                hook = await MileVanTurnHooks.BeforePromptAsync(_services, ConversationId, message, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                AddNotice(NoticeKind.Cancelled, "Stopped.");
                await FinishTurnAsync(result).ConfigureAwait(false);
                return;
            }
            foreach (var warning in hook.Warnings) AddNotice(NoticeKind.Info, warning);
            if (hook.Blocked)
            {
                result.Error = "A UserPromptSubmit hook blocked this message: " + hook.Reason;
                AddNotice(NoticeKind.Error, result.Error);
                await FinishTurnAsync(result).ConfigureAwait(false);
                return;
            }
            laneMessage = hook.LaneMessage;
            // @file mentions attach real files. A send from a reviewed preview uses the previewed
            // checkout and leaves out what the sender excluded; a changed checkout holds the turn.
            FileMentionExpansion mentions;
            try
            {
                if (contextSelection is { } selection)
                {
                    mentions = await FileMentions.ExpandAsync(laneMessage, selection.Checkout.Root, ct,
                        key => selection.Reviewed.Contains(key) && !selection.Excluded.Contains(key)).ConfigureAwait(false);
                    if (await CheckContextCheckoutAsync(selection.Checkout, ct).ConfigureAwait(false) is { } hold)
                    {
                        result.Error = hold;
                        AddNotice(NoticeKind.Error, hold);
                        await FinishTurnAsync(result).ConfigureAwait(false);
                        return;
                    }
                }
                else
                {
                    var root = (await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false))?.FullRoot
                        ?? _services.GetService<IOptions<CodingOptions>>()?.Value.RepositoryRoot;
                    mentions = await FileMentions.ExpandAsync(laneMessage, root, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                AddNotice(NoticeKind.Cancelled, "Stopped.");
                await FinishTurnAsync(result).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                // Attaching files is an aid, never a reason to fail the turn.
                _logger.LogWarning(ex, "Could not expand @file mentions for {Conversation}.", ConversationId);
                mentions = new FileMentionExpansion(laneMessage, Array.Empty<FileMention>(), Array.Empty<string>());
            }
            laneMessage = mentions.LaneMessage;
            sources = mentions.Sources;
            foreach (var note in mentions.Notes) AddNotice(NoticeKind.Info, note);
        }
        if (editorDocument is { SelectionText.Length: > 0 } document)
        {
            // The editor selection the turn was sent with goes along as its own context.
            laneMessage += $"\n\n<editor-selection start=\"{document.StartLine}:{document.StartColumn}\" end=\"{document.EndLine}:{document.EndColumn}\">\n{document.SelectionText}\n</editor-selection>";
            sources = [.. sources, new ContextSourceView("Editor", "Included", "editor:selection", "Selection",
                document.SelectionText.Length, document.StartLine, document.EndLine, document.StartColumn, document.EndColumn)];
        }
        // SessionStart context goes with whichever turn comes next, a continuation included.
        laneMessage = CodingHooks.WithSessionContext(laneMessage, TakePendingSessionContext());

        var workspace = await ResolveTurnWorkspaceAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            var entry = new UserEntry { Text = message, IsContinuation = isContinuation, Attachments = attachments };
            AddEntry(entry);
            Journal(entry);
            // A new prompt starts a new continuation; a continuation keeps the original request
            // through any number of resumes and corrections.
            _jobContinuation = isContinuation
                ? continuation ?? _jobContinuation ?? new CodingContinuationContext(_jobRequest ?? message, Array.Empty<string>())
                : new CodingContinuationContext(message, Array.Empty<string>());
            _jobRequest = _jobContinuation.OriginalRequest;
            _jobAttachments = attachments;
            _jobLocalInferenceOnly = localOnly;
            _jobStarted = started; _jobState = "Running"; _elapsed = TimeSpan.Zero;
            _completedToolCalls = 0; _reportedTokens = null; _reportedCost = null; _acceptance = null; _phase = "working";
            _activeWorkspaceRoot = workspace?.FullRoot;
        }
        // Nothing reaches the agent unless the Running job is saved first, so a crash always
        // leaves a job that can be recovered.
        try { await PersistAsync().ConfigureAwait(false); }
        catch (Exception)
        {
            result.Error = "Could not save the job. No agent action was started. Check the data folder and retry.";
            AddNotice(NoticeKind.Error, result.Error);
            await FinishTurnAsync(result).ConfigureAwait(false);
            return;
        }
        // The report is taken in once its entry is journaled and the job saved.
        await DrainJournalAsync().ConfigureAwait(false);
        reportIntake?.TrySetResult();
        Changed?.Invoke();

        var checkpoint = await BeginCheckpointAsync(ct).ConfigureAwait(false);
        // Unattended or scheduled turns mark their questions as unattended.
        var questionGate = origin is { Unattended: true } or { Authority: "milevan-schedule" }
            ? _questions?.Unattended(ConversationId) : null;
        try
        {
            var temporary = false;
            if (catalog is not null)
            {
                try { await catalog.TouchAsync(ConversationId, laneName, message, ct).ConfigureAwait(false); }
                catch (Exception) { _logger.LogWarning("Could not update session metadata for {Conversation}.", ConversationId); }
                try
                {
                    var info = await catalog.GetAsync(ConversationId, ct).ConfigureAwait(false);
                    temporary = info?.Temporary == true;
                    permissionMode = MileVanPermissions.ForSession(permissionMode, info);
                    lock (_gate) _jobAssistance ??= info?.Assistance;
                }
                // An unreadable session is treated as temporary, so nothing of it is remembered.
                catch (Exception) when (!ct.IsCancellationRequested) { temporary = true; }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                    if (checkpoint is not null) await CompleteCheckpointAsync(checkpoint, result).ConfigureAwait(false);
                    await FinishTurnAsync(result).ConfigureAwait(false);
                    return;
                }
            }
            // The turn's record in the conversation store, which history, work summaries and forks read.
            var conversations = _services.GetService<IConversationStore>();
            ChatTurnInfo? recorded = null;
            try
            {
                if (conversations is not null)
                    recorded = isContinuation
                        ? await conversations.AppendContinuationTurnAsync(ConversationId, message, ct).ConfigureAwait(false)
                        : await conversations.AppendUserTurnAsync(ConversationId, message, ct: ct).ConfigureAwait(false);
            }
            catch (Exception) { _logger.LogWarning("Could not record the turn for {Conversation}.", ConversationId); }
            var memoryTurns = _services.GetService<MileVanMemoryTurns>();
            var memoryTurn = isContinuation ? null
                : memoryTurns?.Create(ConversationId, temporary, message, Guid.NewGuid().ToString("N"));
            // Bounded, one writer and one reader: a slow reader holds the orchestrator back instead
            // of dropping events.
            var channel = Channel.CreateBounded<(long Sequence, TurnEvent Event)>(new BoundedChannelOptions(512)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait,
            });
            var orchestrator = _services.GetRequiredService<ICodingTurnOrchestrator>();
            bool planMode, compact;
            lock (_gate)
            {
                planMode = _planMode;
                _planProposed = false;
                compact = _compactNextTurn;
                _compactNextTurn = false;
            }
            var permissionPolicy = await MileVanPermissions.PolicyAsync(permissionMode, _services, null, workspace?.FullRoot, ct).ConfigureAwait(false);
            var request = MileVanTurnPolicy.Apply(new CodingTurnRequest
            {
                PlanMode = planMode,
                CompactWorkingContextFirst = compact,
                ConversationId = ConversationId,
                UserMessage = laneMessage,
                AuthenticatedOriginalUserMessage = isContinuation
                    ? _jobContinuation!.AuthenticatedUserRequest
                    : laneMessage != message ? message : null,
                Workspace = workspace,
                Attachments = attachments,
                LaneName = laneName,
                ModelOverride = modelOverride,
                IsContinuation = isContinuation,
                AllowHandOff = allowHandOff,
                LocalInferenceOnly = localOnly,
                GoalId = goalId,
                RememberModelResponses = !temporary,
                UnattendedAgentTurn = origin?.Unattended == true,
                Metadata = origin?.Metadata,
            }, permissionPolicy, origin?.Authority ?? "milevan-app");
            var decisions = _services.GetService<DecisionSessionCoordinator>();
            long? selectionRevision = null;
            var observation = CreateContextObservation();
            var orchestratorTask = Task.Run(async () =>
            {
                using var memoryScope = memoryTurn is null ? null : memoryTurns!.Begin(memoryTurn);
                using var inference = LocalInferenceTaskScope.Enter(localOnly);
                try
                {
                    if (decisions is not null)
                    {
                        var prepared = await decisions.PrepareAsync(ConversationId, message, laneName, modelOverride,
                            orchestrator.Lanes, isContinuation, ct).ConfigureAwait(false);
                        selectionRevision = prepared.Revision;
                        request = request with { LaneName = prepared.Lane, ModelOverride = prepared.Model };
                        if (prepared.Notice is not null) AddNotice(NoticeKind.Info, prepared.Notice);
                    }
                    var events = startGoal || goalId.HasValue
                        ? SendGoalAsync(request, startGoal, goalId, continuation, ct)
                        : orchestrator.RunAsync(request, ct);
                    await foreach (var turnEvent in events.ConfigureAwait(false))
                        // The sequence is taken when the event is produced, so a clear in between
                        // still hides it.
                        await channel.Writer.WriteAsync((Interlocked.Increment(ref _producedEvents), turnEvent), CancellationToken.None).ConfigureAwait(false);
                    channel.Writer.TryComplete();
                }
                catch (Exception ex) { channel.Writer.TryComplete(ex); }
            }, CancellationToken.None);
            try
            {
                Exception? failure = null;
                try
                {
                    await foreach (var (sequence, evt) in channel.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        Apply(evt, result, sequence);
                        if (evt is CodingLaneSelected { AwaitingSwitchConfirmation: false } selected)
                        {
                            // Each attempt reports the context the app assembled for it.
                            observation.Report(new ContextAttemptView(Guid.NewGuid().ToString("N"), observation.Turn,
                                selected.Attempt, selected.Lane.Name, "Running", false, sources, [], [], []));
                            if (decisions is not null)
                                selectionRevision = await decisions.ObserveAsync(ConversationId, selectionRevision,
                                    selected.Lane, selected.Attempt > 1, ct).ConfigureAwait(false);
                        }
                        if (evt is TurnUsageReported usage)
                            lock (_gate)
                                _lastProviderReportedRoute = new AgentModelRoute(ActiveLane, usage.Provider, usage.Model,
                                    CodingModelLocation.Unknown, DateTime.UtcNow, "Reported usage on this route");
                        // High-frequency events only change memory; every other one saves the job
                        // before the surface hears of it.
                        if (evt is not (TextChunk or ReasoningChunk or ToolCallInputDelta or CodingTurnProgress))
                            await PersistAsync().ConfigureAwait(false);
                        Changed?.Invoke();
                    }
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                }
                catch (Exception ex) { failure = ex; }
                if (failure is not null)
                {
                    // Stop the orchestrator, then drain so a producer blocked on a full channel ends.
                    lock (_gate) _turnCts?.Cancel();
                    try { await foreach (var _ in channel.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false)) { } }
                    catch (Exception) { }
                    _logger.LogError(failure, "Turn failed for {Conversation}", ConversationId);
                    result.Error ??= failure.Message;
                    AddNotice(NoticeKind.Error, failure.Message, failure.GetType().Name);
                }
            }
            finally
            {
                // Finished before open tools and streaming are closed, so no late event reopens them.
                await orchestratorTask.ConfigureAwait(false);
                if (ct.IsCancellationRequested && !result.Cancelled)
                {
                    result.Cancelled = true;
                    AddNotice(NoticeKind.Cancelled, "Stopped.");
                }
                lock (_gate)
                {
                    _elapsed = DateTime.UtcNow - started;
                    if (_streaming is not null)
                    {
                        _streaming.IsStreaming = false;
                        _streaming.Duration ??= DateTime.UtcNow - started;
                        Journal(_streaming);
                        _streaming = null;
                    }
                    // A tool that never reported may or may not have changed the workspace.
                    foreach (var tool in _openTools.Values)
                    {
                        tool.State = ToolCallState.Unknown;
                        tool.Result ??= "Outcome unknown: turn ended without a saved result. Inspect the workspace before retrying.";
                        Journal(tool);
                    }
                    _openTools.Clear();
                    _openToolInputs.Clear();
                }
                DeclinePendingQuestions();
                if (checkpoint is not null) await CompleteCheckpointAsync(checkpoint, result).ConfigureAwait(false);
                var clean = result.Completed && !result.Cancelled && result.Error is null;
                if (memoryTurn is { Incognito: false } && clean)
                    _ = _services.GetService<MileVanMemoryCapture>()?.Schedule(memoryTurn);
                if (planMode && clean)
                    lock (_gate)
                    {
                        // A plan-mode turn that completed proposes its answer for approval.
                        _planProposed = _planMode;
                        _proposalId = Guid.NewGuid().ToString("N");
                        _proposalText = result.FinalText;
                        _proposalPlanUpdatedUtc = _plan.UpdatedUtc;
                    }
                // A real failure (not a stop) asks the next continuation to reassess the model.
                if (decisions is not null && !result.Cancelled && (!result.Completed || result.Error is not null))
                {
                    try { await decisions.MarkFailedAsync(ConversationId, selectionRevision, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception) { AddNotice(NoticeKind.Info, "Could not save the model reassessment request."); }
                }
                foreach (var stop in await MileVanTurnHooks.AfterTurnAsync(_services, ConversationId,
                             result.Completed, result.Cancelled, result.Error).ConfigureAwait(false))
                    AddNotice(NoticeKind.Info, stop);
                if (recorded is not null)
                    try { await conversations!.CompleteAssistantTurnAsync(recorded.Id, result.FinalText, null, DateTime.UtcNow - started).ConfigureAwait(false); }
                    catch (Exception) { _logger.LogWarning("Could not record the reply for {Conversation}.", ConversationId); }
                if (origin?.Metadata?.GetValueOrDefault("milevan.schedule") is { } schedule)
                    lock (_gate) _scheduleUpdates.Add(new(Guid.NewGuid().ToString("N"), schedule,
                        result.Cancelled ? "Stopped before it finished." : result.Error ?? (result.Completed ? "Finished." : "Did not finish."), DateTime.UtcNow));
                await FinishTurnAsync(result).ConfigureAwait(false);
            }
        }
        finally
        {
            questionGate?.Dispose();
        }
    }

    /// <summary>The turn's workspace; null when none can be resolved yet (the orchestrator then
    /// falls back to the configured repository).</summary>
    private async Task<CodingWorkspace?> ResolveTurnWorkspaceAsync(CancellationToken ct)
    {
        try { return await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "No workspace resolved for {Conversation}.", ConversationId);
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using MileVan.Hosting;
using MileVan.Hosting.Memory;
using MileVan.Hosting.Secrets;
using SydeTor.Coding.Checkpoints;
using SydeTor.PersonalMemory;

namespace MileVan.Ui
{
    /// <summary>Runs one coding turn through the lane fallback chain and renders it.</summary>
    public sealed class TurnRunner
    {
        private readonly ICodingTurnOrchestrator _orchestrator;
        private readonly ConsoleRenderer _renderer;
        private readonly bool? _allowHandOff;
        private readonly SecretIntake? _secrets;
        private string? _checkpointNotice;

        /// <summary>Opt-in personal memory for this CLI session's conversation.</summary>
        public MileVanMemoryTurns? MemoryTurns { get; init; }

        /// <summary>Schedules memory capture from this CLI session's completed turns.</summary>
        public MileVanMemoryCapture? MemoryCapture { get; init; }
        public bool Temporary { get; init; }
        public DecisionSessionCoordinator? Decisions { get; init; }
        public WorkspaceSessionCatalog? Sessions { get; init; }
        public string? RepositoryRoot { get; init; }
        public MileVan.Hosting.Agents.MileVanAgentHost? Agents { get; init; }

        /// <summary>The persisted permission allow/deny rules, consulted by every turn.</summary>
        public CodingPermissionRules? PermissionRules { get; init; }

        /// <summary>Runs the repository extensions' hooks around the turn; null in contexts without a repo.</summary>
        public IServiceProvider? Services { get; init; }

        /// <summary>Extension-supplied context spliced into the next turn only; consumed on use.</summary>
        public string? PendingContext { get; set; }

        /// <summary>Captures each turn's file changes so /undo can restore the last turn; null in contexts without a repo.</summary>
        public TurnCheckpointService? Checkpoints { get; init; }

        /// <summary>The session's permission mode, applied to every turn.</summary>
        public CodingPermissionMode PermissionMode { get; set; }

        /// <summary>Read-only exploration + plan delivery.</summary>
        public bool PlanMode { get; set; }

        /// <summary>A plan was delivered this session and awaits the user. While waiting, <c>/approve</c>,
        /// <c>/reject</c> and ordinary replies are interpreted against the plan instead of starting blind work.</summary>
        public bool PlanAwaitingApproval { get; private set; }

        /// <summary>Marks an approval (or cancellation) handled so ordinary replies resume normally.</summary>
        public void ClearPlanApproval() => PlanAwaitingApproval = false;

        /// <summary>The conversation's model override (/model); null = the lane decides.</summary>
        public string? ModelOverride { get; set; }

        /// <summary>One-shot: the next turn distills the working context before the lane sees it (/compact).</summary>
        public bool CompactNextTurn { get; set; }

        /// <summary>The session's per-turn iteration budget; 0 = unset (no cap configured).</summary>
        public int MaxIterations { get; init; }

        /// <summary>This session's accumulated token count, for the end-of-session summary; null when nothing
        /// reported usage.</summary>
        public long? SessionTokens => _renderer.SessionTokens;

        /// <summary>The session's accumulated cost in US dollars; null when nothing reported a price.</summary>
        public decimal? SessionCostUsd => _renderer.SessionCostUsd;

        public TurnRunner(ICodingTurnOrchestrator orchestrator, ConsoleRenderer renderer, bool? allowHandOff, SecretIntake? secrets = null)
        {
            _orchestrator = orchestrator;
            _renderer = renderer;
            _allowHandOff = allowHandOff;
            _secrets = secrets;
        }

        /// <summary>The conversation's most recent file-changing turn this session, or null.</summary>
        public TurnCheckpointRecord? LastUndoable(string conversationId)
        {
            // The default tuple has a null Record, so a conversation with no recorded changes
            // yields null rather than throwing.
            return _turnChanges.LastOrDefault(t => t.ConversationId == conversationId).Record;
        }

        /// <summary>Forgets a reverted turn so /undo walks back one step at a time.</summary>
        public void MarkUndone(string checkpointId)
        {
            _turnChanges.RemoveAll(t => t.Record.CheckpointId == checkpointId);
        }

        /// <summary>/clear: a cleared conversation's turns must stop presenting as undoable either in this session
        /// (their checkpoint files are gone) or after a /resume (the in-memory list is re-hydrated from persistence).</summary>
        public async Task ForgetConversationAsync(string conversationId)
        {
            _turnChanges.RemoveAll(t => t.ConversationId == conversationId);
            if (Checkpoints is null || RepositoryRoot is null)
                return;
            try
            {
                await Checkpoints.DeleteConversationAsync(RepositoryRoot, conversationId).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The checkpoints were a recovery aid; losing their record cannot break the clear itself.
            }
        }

        public async Task<TurnOutcome> RunAsync(
            string conversationId,
            string message,
            string? lane,
            CancellationToken ct,
            bool explicitLane = true)
        {
            // A lane only counts as explicit when a non-blank name was actually supplied, so
            // callers may leave the flag at its default.
            explicitLane &= !string.IsNullOrWhiteSpace(lane);
            // Reset before any early return so a stale outcome from the previous turn cannot leak
            // into this one's result.
            _renderer.Reset();

            // Fail closed here, at the single path every interactive submission takes: raw credentials are
            // scrubbed before the message can reach the model, a hook, or a memory extractor.
            if (_secrets is not null)
            {
                try
                {
                    // The scrubbed text replaces the message only when something was stored;
                    // otherwise the original wording is kept.
                    var intake = await _secrets.ScrubAsync(message, ct, true).ConfigureAwait(false);
                    if (intake.StoredNames.Count > 0)
                    {
                        message = intake.Text;
                        Console.Error.WriteLine($"[vault] {intake.Message}");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to the caller rather than being reported as a
                    // credential failure.
                    throw;
                }
                catch (Exception)
                {
                    Console.Error.WriteLine(
                        "[vault] Could not protect credentials. The message was not sent. Retry or save credentials in the vault first.");
                    return TurnOutcome.Errored;
                }
            }

            // Kept apart from message so later rewrites can be detected and the pre-rewrite text
            // sent as the authenticated original.
            var userMessage = message;

            // UserPromptSubmit interception runs before the message reaches the lane. A blocking hook cancels
            // the turn without running it.
            if (Services is not null)
            {
                MileVan.Hosting.Extensions.PromptHookResult before;
                try
                {
                    before = await MileVan.Hosting.Extensions.MileVanTurnHooks.BeforePromptAsync(Services, conversationId, message, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled hook abandons the turn; other hook exceptions are not caught
                    // here and reach the caller.
                    Console.Error.WriteLine("(cancelled)");
                    return TurnOutcome.Abandoned;
                }
                foreach (var warning in before.Warnings)
                    Console.Error.WriteLine($"[hooks] {warning}");
                if (before.Blocked)
                {
                    Console.Error.WriteLine($"[hooks] A UserPromptSubmit hook blocked this message: {before.Reason}");
                    return TurnOutcome.Errored;
                }

                // From here the lane sees the hook's rewritten message, while message still holds
                // the scrubbed user text.
                userMessage = before.LaneMessage;
            }

            // `@file` expansion, taken only when the message carries an `@` token at all, so the common case
            // never touches the filesystem.
            if (RepositoryRoot is not null && userMessage.Contains('@', StringComparison.Ordinal))
            {
                var mentioned = SydeTor.Coding.Prompting.FileMentions.Expand(userMessage, RepositoryRoot);
                userMessage = mentioned.LaneMessage;
                foreach (var mention in mentioned.Mentions)
                    Console.Error.WriteLine($"[@] attached {mention.RelativePath}{(mention.IsDirectory ? "/" : "")}");
                foreach (var note in mentioned.Notes)
                    Console.Error.WriteLine($"[@] {note}");
            }

            // Read and cleared before use so extension context is spliced into exactly one turn,
            // even if this turn later fails.
            var pendingContext = PendingContext;
            PendingContext = null;
            userMessage = SydeTor.Coding.Extensions.CodingHooks.WithSessionContext(userMessage, pendingContext);

            var permissionPolicy = Services is not null
                ? await MileVan.Hosting.MileVanPermissions.PolicyAsync(PermissionMode, Services, PermissionRules, RepositoryRoot).ConfigureAwait(false)
                : CodingPermissionPolicy.From(PermissionMode, PermissionRules);
            var planMode = PlanMode;
            // Captured and reset up front so /compact applies once, whether or not the turn
            // succeeds.
            var compact = CompactNextTurn;
            CompactNextTurn = false;
            // A fresh engagement clears a stale approval; a delivered plan below re-arms it.
            PlanAwaitingApproval = false;
            var request = new CodingTurnRequest
            {
                ConversationId = conversationId,
                UserMessage = userMessage,
                AuthenticatedOriginalUserMessage = userMessage != message ? message : null,
                LaneName = lane,
                ModelOverride = ModelOverride,
                AllowHandOff = _allowHandOff,
                RememberModelResponses = !Temporary,
                PlanMode = planMode,
                CompactWorkingContextFirst = compact,
                ExecutionLimits = MaxIterations > 0
                    ? new CodingExecutionLimits { MaxIterations = MaxIterations }
                    : null,
            };

            request = MileVan.Hosting.MileVanTurnPolicy.Apply(request, permissionPolicy, "milevan-cli");

            // The memory turn records the scrubbed user message, not the expanded lane message.
            var turnContext = MemoryTurns?.Create(
                conversationId, Temporary, message, Guid.NewGuid().ToString("N"));

            // Undo capture begins before the orchestrator edits files, so the before-snapshot is the true
            // pre-turn repository state. Capture is best effort, so a turn is never blocked by being
            // undoable-or-not.
            var workspace = await BeginCheckpointAsync(conversationId, ct).ConfigureAwait(false);

            // Stays null when no decision session is prepared; ObserveAsync and MarkFailedAsync
            // then receive null.
            long? sessionRevision = null;
            // Cleared only when lanes are exhausted without a model reassessment; the failure is
            // then not marked against the decision state.
            var startedByDecisionState = true;
            // May be null when there is no agent host; disposed in the finally block.
            var agentCancellation = Agents?.BeginExternalTurn(conversationId);
            try
            {
                try
                {
                    // Bind the stored model choice before the first recovery state.
                    if (Decisions is not null && Sessions is not null && RepositoryRoot is not null)
                    {
                        await Sessions.EnsureAsync(conversationId, RepositoryRoot, ct).ConfigureAwait(false);

                        // An explicitly chosen lane first becomes the session's durable choice, so later model
                        // failures fall through the normal catalog order rather than restarting with the same model.
                        if (explicitLane && lane is not null)
                        {
                            // An unresolvable name is ignored here; the lane still goes to
                            // PrepareAsync below.
                            var resolved = _orchestrator.ResolveLane(lane);
                            if (resolved is not null)
                                await Sessions.SetUserLaneAsync(conversationId, resolved.Name, resolved.Model, ct).ConfigureAwait(false);
                        }

                        var prepared = await Decisions.PrepareAsync(
                            conversationId,
                            message,
                            lane,
                            ModelOverride,
                            _orchestrator.Lanes,
                            false,
                            ct).ConfigureAwait(false);
                        // The prepared decision overrides both the requested lane and /model, so
                        // the stored choice wins.
                        request = request with { LaneName = prepared.Lane, ModelOverride = prepared.Model };
                        sessionRevision = prepared.Revision;
                        if (prepared.Notice is not null)
                            Console.Error.WriteLine(prepared.Notice);
                    }

                    // The memory scope wraps only the orchestrator stream, keeping its events
                    // inside the turn's capture.
                    using (turnContext is null ? null : MemoryTurns!.Begin(turnContext))
                    {
                        await foreach (var evt in _orchestrator.RunAsync(request, ct).ConfigureAwait(false))
                        {
                            _renderer.Render(evt);

                            if (evt is CodingLanesExhausted exhausted && !exhausted.ReassessModel)
                                startedByDecisionState = false;

                            // A later attempt than the first is reported as a fallback, and the
                            // returned revision threads through to the next observation.
                            if (Decisions is not null && evt is CodingLaneSelected selected)
                                sessionRevision = await Decisions.ObserveAsync(
                                    conversationId, sessionRevision, selected.Lane, selected.Attempt > 1, ct).ConfigureAwait(false);
                        }
                    }

                    // A plan turn ends without acceptance; the outcome it leaves decides below
                    // whether approval is armed.
                    if (planMode)
                        _renderer.FinishWithoutAcceptance();
                }
                catch (OperationCanceledException)
                {
                    Console.Error.WriteLine();
                    Console.Error.WriteLine("(cancelled)");
                    // Returning here still runs the finally block, so hooks, checkpoint completion
                    // and agent reporting happen on every exit.
                    return TurnOutcome.Abandoned;
                }
                catch (Exception caught)
                {
                    Console.Error.WriteLine();
                    Console.Error.WriteLine($"error: {caught.Message}");
                    return TurnOutcome.Errored;
                }
            }
            finally
            {
                // The after-turn hooks get the caller's token; if it is already cancelled, this
                // call may throw out of the finally block.
                try
                {
                    if (Services is not null)
                        foreach (var line in await MileVan.Hosting.Extensions.MileVanTurnHooks.AfterTurnAsync(
                            Services, conversationId, _renderer.Outcome == TurnOutcome.Completed, ct.IsCancellationRequested,
                            _renderer.Outcome == TurnOutcome.Errored ? "turn failed" : null).ConfigureAwait(false))
                            Console.Error.WriteLine($"[hooks] {line}");
                }
                finally
                {
                    // Completion runs even after failure or cancellation, so partial edits are still
                    // recorded for /undo.
                    if (workspace is not null)
                        await CompleteCheckpointAsync(conversationId, workspace).ConfigureAwait(false);
                    agentCancellation?.Dispose();
                    if (Agents is not null)
                        await Agents.Team.ReportTurnFinishedAsync(
                            conversationId, new AgentTurnOutcome(_renderer.Outcome == TurnOutcome.Completed, ct.IsCancellationRequested),
                            CancellationToken.None).ConfigureAwait(false);
                }
            }

            // Approval is armed only after a completed plan turn; failed or cancelled turns leave
            // it cleared, as reset above.
            if (planMode && _renderer.Outcome == TurnOutcome.Completed)
            {
                PlanAwaitingApproval = true;
                Console.Error.WriteLine("[plan] Plan delivered. Type /approve to implement it, or keep discussing (plan mode stays on; /plan turns it off).");
            }

            // Facts are extracted only from an accepted answer.
            if (turnContext is not null && _renderer.Outcome == TurnOutcome.Completed)
                MemoryCapture?.Schedule(turnContext);

            // Only a turn that did not complete marks the decision failed, and only when the
            // decision state started it.
            if (Decisions is not null && startedByDecisionState && _renderer.Outcome != TurnOutcome.Completed)
                await Decisions.MarkFailedAsync(conversationId, sessionRevision, ct).ConfigureAwait(false);

            // A turn the renderer never settled counts as errored.
            return _renderer.Outcome == default ? TurnOutcome.Errored : _renderer.Outcome;
        }

        /// <summary>
        /// Only this session's turns with recorded changes are listed, in completion order, so the
        /// last entry is the newest undo target.
        /// </summary>
        private readonly List<(string ConversationId, TurnCheckpointRecord Record)> _turnChanges = new();

        private async Task<TurnCheckpoint?> BeginCheckpointAsync(string conversationId, CancellationToken ct)
        {
            if (Checkpoints is null || RepositoryRoot is null)
                return null;
            try
            {
                var begin = await Checkpoints.BeginAsync(RepositoryRoot, conversationId, ct).ConfigureAwait(false);
                // Say why a turn is unrecoverable — a checkpoint gone missing later has no other visible cause.
                if (begin.Checkpoint is null && !begin.NotARepository && begin.UnavailableReason is { } reason && reason != _checkpointNotice)
                {
                    _checkpointNotice = reason;
                    Console.Error.WriteLine($"[undo] This turn cannot be undone: {reason}");
                }
                return begin.Checkpoint;
            }
            catch (Exception)
            {
                // Any failure, cancellation included, only loses undo for this turn.
                return null; // backup is best effort
            }
        }

        private async Task CompleteCheckpointAsync(string conversationId, TurnCheckpoint checkpoint)
        {
            try
            {
                // CancellationToken.None lets the record finish even after the turn was cancelled.
                var record = await Checkpoints!.CompleteAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
                if (record.UnavailableReason is { } unrecoverable)
                {
                    Console.Error.WriteLine($"[undo] This turn cannot be undone: {unrecoverable}");
                    return;
                }
                // Turns that changed nothing are not listed, so /undo skips straight to the last
                // turn that did.
                if (record.Changes.Count == 0)
                    return;
                _turnChanges.Add((conversationId, record));
                Console.Error.WriteLine($"[{(record.Changes.Count == 1 ? "1 file" : $"{record.Changes.Count} files")} changed · /undo reverts them]");
            }
            catch (Exception)
            {
                // best effort
            }
        }
    }
}

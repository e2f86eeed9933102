/*
 * Drives a saved coding goal through repeated attempts until the judge accepts it, the goal stops,
 * or the run's attempt limit is reached. RunAsync claims the goal under a lease on each pass and
 * hands it to AttemptAsync. AttemptAsync first settles unknown tool outcomes left by earlier
 * attempts, then builds the request with PrepareAsync and streams the coding turn, saving each
 * tool call as a receipt. After the turn it saves the answer, moves the goal to Evaluating and
 * applies the judge's verdict. A background heartbeat renews the lease while the turn runs, and
 * the per-attempt Attempt object carries the shared state: receipts, sequence, call count and the
 * stop and lease-lost flags.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Files;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>
/// Keeps a conversation's coding goal working until it is verified: each attempt claims the saved goal
/// under a lease, runs one coding turn with its tool calls saved as receipts, and has the output judged
/// against the objective; a judge that asks for more continues the goal with its reason, a failure or an
/// unknown tool outcome stops it until the user resumes.
/// </summary>
public sealed class CodingGoalOrchestrator
{
    /// <summary>The product area of coding goals in the goal store.</summary>
    public const string PartitionKey = "lanverel-code";

    /// <summary>The executor that runs coding goals' attempts.</summary>
    public const string ExecutorKey = "coding.goal.v1";

    /// <summary>
    /// The heartbeat renews the lease every third of this (40 seconds), so a single missed renewal
    /// does not let it lapse.
    /// </summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Caps the attempts one RunAsync call makes; a goal still continuing after eight is left saved
    /// for a later run.
    /// </summary>
    private const int MaxAttemptsPerRun = 8;
    /// <summary>
    /// A verdict asking for more fails the goal once this many consecutive attempts show no
    /// progress (see the NeedsMore case).
    /// </summary>
    private const int MaxAttemptsWithoutProgress = 3;

    private readonly ICodingTurnOrchestrator _turns;
    private readonly ICodingGoalStore _store;
    private readonly IContinualObjectiveAcceptanceService _acceptance;
    private readonly CodingGoalRuntimeState _runtime;
    private readonly ICodingGoalRequestPolicy? _requestPolicy;
    private readonly ICapabilityCatalog? _capabilities;
    private readonly ICodingGoalReceiptVerifier? _receiptVerifier;
    private readonly IGoalMailbox? _mailbox;
    /// <summary>
    /// Tried in order for each unsettled receipt; the first one that returns an inspection settles
    /// it.
    /// </summary>
    private readonly IReadOnlyList<ICodingGoalOutcomeInspector> _inspectors;
    private readonly ICodingGoalBlockerObserver? _blockerObserver;
    private readonly ICodingGoalHostLifetime? _hostLifetime;
    private readonly ICodingGoalRuntimeHandoff? _runtimeHandoff;
    private readonly TimeProvider _time;

    /// <summary>An orchestrator over <paramref name="turns"/> and <paramref name="store"/>; the host's optional parts may be null.</summary>
    public CodingGoalOrchestrator(
        ICodingTurnOrchestrator turns,
        ICodingGoalStore store,
        IContinualObjectiveAcceptanceService acceptance,
        CodingGoalRuntimeState runtime,
        ICodingGoalRequestPolicy? requestPolicy = null,
        ICapabilityCatalog? capabilityCatalog = null,
        ICodingGoalReceiptVerifier? receiptVerifier = null,
        IGoalMailbox? mailbox = null,
        IEnumerable<ICodingGoalOutcomeInspector>? outcomeInspectors = null,
        ICodingGoalBlockerObserver? blockerObserver = null,
        ICodingGoalHostLifetime? hostLifetime = null,
        ICodingGoalRuntimeHandoff? runtimeHandoff = null,
        TimeProvider? time = null)
    {
        _turns = turns;
        _store = store;
        _acceptance = acceptance;
        _runtime = runtime;
        _requestPolicy = requestPolicy;
        _capabilities = capabilityCatalog;
        _receiptVerifier = receiptVerifier;
        _mailbox = mailbox;
        // Materialized once, so each uncertain receipt walks the same fixed list of inspectors.
        _inspectors = outcomeInspectors?.ToArray() ?? [];
        _blockerObserver = blockerObserver;
        _hostLifetime = hostLifetime;
        _runtimeHandoff = runtimeHandoff;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The conversation's newest goal, or <c>null</c>.</summary>
    public Task<ContinualObjectiveSnapshot?> GetAsync(string conversationId, CancellationToken ct = default) =>
        _store.GetLatestForConversationAsync(PartitionKey, conversationId, ct);

    /// <summary>Saves a new goal from <paramref name="request"/>: its objective, attachments, model and authority.</summary>
    /// <exception cref="InvalidOperationException">The conversation already has an unfinished goal, or the host is stopping.</exception>
    public Task<ContinualObjectiveSnapshot> StartAsync(CodingTurnRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The authenticated original message is preferred over the visible one as the goal's
        // objective text.
        var objective = request.AuthenticatedOriginalUserMessage ?? request.UserMessage;
        if (string.IsNullOrWhiteSpace(objective)) throw new ArgumentException("The goal is required.", nameof(request));
        // Checked before anything is saved, so a stopping host or one without its profile creates
        // no goal.
        if (!HostAdmits()) throw new InvalidOperationException("This app is closing or does not own its profile, so no goal was started.");
        var payload = new CodingGoalPayload(request.Attachments, request.Workspace?.RepositoryRoot)
        {
            LocalInferenceOnly = request.LocalInferenceOnly,
        };
        // The store decides between creating a goal and joining an existing one; each call passes
        // a fresh random id in "N" format.
        return _store.CreateOrJoinAsync(
            new ContinualObjectiveStart(PartitionKey, request.ConversationId, Guid.NewGuid().ToString("N"), ExecutorKey, objective,
                JsonSerializer.Serialize(payload))
            {
                Model = request.ModelOverride ?? request.RouteModel,
                Authority = new ContinualObjectiveAuthority(
                    request.CommunicationScope?.Authority ?? ContinualObjectiveAuthority.User.AuthorityId,
                    request.UnattendedAgentTurn),
            },
            _time.GetUtcNow(),
            ct);
    }

    /// <summary>
    /// Applies the user's <paramref name="control"/> to the conversation's goal and returns the goal as it
    /// then stands; a refused control (an ended goal, or a resume while a live lease holds it) returns it unchanged.
    /// </summary>
    public async Task<ContinualObjectiveSnapshot?> ControlAsync(string conversationId, CodingGoalControl control, CancellationToken ct = default)
    {
        // A write that lost a race to another write is tried again on the goal as it now stands.
        for (var tries = 0; tries < 3; tries++)
        {
            // Each try re-reads the newest goal; a missing or ended goal is returned as it stands,
            // with no control applied.
            var goal = await GetAsync(conversationId, ct).ConfigureAwait(false);
            if (goal is null || ContinualObjectiveStateMachine.IsTerminal(goal.Status)) return goal;
            // The version is passed so the write succeeds only against the snapshot just read.
            if (await _store.ControlAsync(goal.Id, goal.Version, control, _time.GetUtcNow(), ct).ConfigureAwait(false))
                return await _store.GetAsync(goal.Id, ct).ConfigureAwait(false);
            var current = await _store.GetAsync(goal.Id, ct).ConfigureAwait(false);
            // An unchanged version means the refusal was not a lost race, so the goal is returned
            // without retrying; a changed version means another write won, and the loop tries
            // again.
            if (current is null || current.Version == goal.Version) return current;
        }
        // After three lost races the caller gets the goal as it now stands, with the control
        // possibly unapplied.
        return await GetAsync(conversationId, ct).ConfigureAwait(false);
    }

    /// <summary>Replaces the unfinished goal's objective with the user's correction; <c>null</c> when it was refused.</summary>
    public async Task<ContinualObjectiveSnapshot?> UpdateAsync(string conversationId, string objective, CancellationToken ct = default,
        IReadOnlyList<CodingAttachment>? attachments = null)
    {
        var goal = await GetAsync(conversationId, ct).ConfigureAwait(false);
        // An ended goal cannot be corrected; null here means the same as a refused update.
        if (goal is null || ContinualObjectiveStateMachine.IsTerminal(goal.Status)) return null;
        return await _store.UpdateAsync(goal.Id, goal.Version, objective, _time.GetUtcNow(), ct, attachments).ConfigureAwait(false)
            ? await _store.GetAsync(goal.Id, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Works on goal <paramref name="goalId"/> with <paramref name="request"/> as its turn template, relaying every
    /// turn event and a <see cref="CodingGoalChanged"/> at each saved change, until the goal is verified, stops,
    /// is taken back by the host (<see cref="CodingGoalRuntimeYielded"/>) or the run's attempts are used up.
    /// </summary>
    public async IAsyncEnumerable<TurnEvent> RunAsync(CodingTurnRequest request, Guid goalId,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The turn id depends only on the goal, so every event of every attempt in this run shares
        // it.
        var turnId = $"goal-{goalId:N}";
        // Process id plus a fresh GUID makes the lease owner unique to this RunAsync call, even
        // within one process.
        var owner = $"{Environment.ProcessId}:{Guid.NewGuid():N}";
        for (var run = 0; run < MaxAttemptsPerRun && !ct.IsCancellationRequested; run++)
        {
            var goal = await _store.GetAsync(goalId, ct).ConfigureAwait(false);
            if (goal is null)
            {
                yield return new TurnErrored(turnId, "The saved goal no longer exists.");
                yield break;
            }
            // A host that is stopping, a status that cannot be claimed, or a pause by a parent
            // goal ends the run after reporting the goal's current state.
            if (!HostAdmits() || !ContinualObjectiveStateMachine.IsClaimable(goal.Status) || goal.PausedByParentId is not null)
            {
                yield return new CodingGoalChanged(turnId, goal);
                yield break;
            }
            var now = _time.GetUtcNow();
            // Claiming at the read version fails if the goal changed since it was read, or if
            // another owner holds a live lease.
            var lease = await _store.TryClaimAsync(goal.Id, goal.Version, owner, now, now + LeaseDuration, ct).ConfigureAwait(false);
            if (lease is null)
            {
                yield return new TurnErrored(turnId, "Another worker holds this goal. Its saved progress is kept; check /goal status.");
                if (await _store.GetAsync(goalId, ct).ConfigureAwait(false) is { } held) yield return new CodingGoalChanged(turnId, held);
                yield break;
            }

            // A fresh Attempt per pass, so receipts, the call count and the flags never carry over
            // between attempts.
            var attempt = new Attempt(lease, turnId);
            // The runtime marker is held only while the attempt runs and is released before the
            // handoff check below.
            using (_runtime.Enter(goal.Id))
            {
                yield return new CodingGoalChanged(turnId, lease.Snapshot);
                await foreach (var turnEvent in AttemptAsync(request, attempt, run == 0, ct).ConfigureAwait(false))
                    yield return turnEvent;
            }
            // Stopped is set by StopAsync or by a failed reconcile; only an attempt that ended as
            // Continuing or RetryScheduled lets the loop go on.
            if (attempt.Stopped) yield break;
            // Between attempts the host may take the goal back, for instance to apply saved settings.
            if (_runtimeHandoff is not null && await _store.GetAsync(goalId, CancellationToken.None).ConfigureAwait(false) is { } between &&
                _runtimeHandoff.TryYield(request, between))
            {
                yield return new CodingGoalRuntimeYielded(turnId, between);
                yield break;
            }
        }
    }

    /// <summary>One claimed attempt: settles earlier unknown outcomes, runs the turn, then judges its output.</summary>
    private async IAsyncEnumerable<TurnEvent> AttemptAsync(CodingTurnRequest template, Attempt attempt, bool first,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var lease = attempt.Lease;
        var goal = lease.Snapshot;

        // A tool call of an earlier attempt whose outcome is unknown is settled from the host's evidence
        // before anything runs again; an outcome nobody can settle stops the goal for inspection.
        var uncertain = goal.Receipts.Where(receipt => receipt.Attempt < lease.Attempt && MissionTransitions.NeedsInspection(receipt)).ToArray();
        // Only receipts from earlier attempts count; this attempt's receipts are still in flight.
        if (uncertain.Length > 0)
        {
            var evidence = new List<string>();
            var unsettled = new List<ContinualToolReceipt>();
            foreach (var receipt in uncertain)
            {
                // Each receipt stops at the first inspector that returns a result, and that
                // inspector's identity goes into the evidence line.
                CodingGoalOutcomeInspection? found = null;
                string? inspector = null;
                foreach (var candidate in _inspectors)
                {
                    found = await candidate.InspectAsync(goal, receipt, ct).ConfigureAwait(false);
                    if (found is not null) { inspector = candidate.Identity; break; }
                }
                if (found is null) unsettled.Add(receipt);
                else evidence.Add($"{receipt.ToolName} ({receipt.ToolCallId}): {found.Outcome} per {inspector}: {found.Evidence}");
            }
            // A single unsettled receipt stops the goal, and in that case the evidence already
            // found for the others is not reconciled.
            if (unsettled.Count > 0)
            {
                var names = string.Join(", ", unsettled.Select(receipt => $"{receipt.ToolName} ({receipt.ToolCallId})"));
                yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.NeedsInspection)
                {
                    LastFailure = $"The outcome of an earlier tool call is unknown: {names}.",
                    ContinuationFeedback = "Inspect the saved receipts before continuing. Do not repeat these calls.",
                    MadeProgress = false,
                }, observe: true).ConfigureAwait(false);
                yield break;
            }
            var settled = string.Join("\n", evidence);
            // Reconciling under the lease token fails if the lease or the goal changed since the
            // claim; the attempt then stops without writing a transition.
            if (!await _store.ReconcileAsync(goal.Id, lease.LeaseToken, settled, _time.GetUtcNow(), ct).ConfigureAwait(false))
            {
                attempt.Stopped = true;
                yield return new TurnErrored(attempt.TurnId, "The goal changed while its earlier tool calls were settled. Its saved progress is kept.");
                yield break;
            }
            yield return new CodingGoalRecoveryProgress(attempt.TurnId, goal.Id, $"Settled {evidence.Count} earlier tool call(s) from saved evidence.");
            // Re-read so the request and later checks see the reconciled receipts, keeping the old
            // snapshot if the read returns nothing.
            goal = await _store.GetAsync(goal.Id, ct).ConfigureAwait(false) ?? goal;
        }

        CodingTurnRequest request;
        string? policyFailure = null;
        try
        {
            // Any failure while preparing, including one thrown by the host's request policy,
            // fails the goal; only cancellation propagates.
            request = await PrepareAsync(template, goal, first, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            request = template;
            policyFailure = exception.Message;
        }
        if (policyFailure is not null)
        {
            yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.Failed)
            {
                LastFailure = policyFailure,
                MadeProgress = false,
            }, observe: false).ConfigureAwait(false);
            // A preparation failure is not passed to the blocker observer, unlike a turn failure.
            yield break;
        }

        // A linked source lets the heartbeat cancel the turn without cancelling the caller's
        // token.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A separate source stops the heartbeat once the turn ends, without touching the turn's
        // own token.
        using var heartbeatStop = new CancellationTokenSource();
        var heartbeat = KeepLeaseAsync(attempt, attemptCts, heartbeatStop.Token);
        var output = new StringBuilder();
        string? finalText = null, failure = null, provider = null, model = null;
        var interrupted = false;
        // The enumerator is driven by hand because C# does not allow yield return inside a try
        // block that has a catch; only MoveNextAsync is wrapped.
        await using (var events = _turns.RunAsync(request, attemptCts.Token).GetAsyncEnumerator(attemptCts.Token))
        {
            while (true)
            {
                TurnEvent turnEvent;
                try
                {
                    if (!await events.MoveNextAsync().ConfigureAwait(false)) break;
                    turnEvent = events.Current;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the caller or from a lost lease both end the turn as
                    // interrupted; the flags below tell them apart.
                    interrupted = true;
                    break;
                }
                catch (Exception exception)
                {
                    // Any other exception from the turn stream becomes the attempt's failure text.
                    failure = exception.Message;
                    break;
                }
                switch (turnEvent)
                {
                    case TurnStarted started:
                        // Kept so the judge can be told which provider and model produced the
                        // answer.
                        provider = started.Provider;
                        model = started.Model;
                        break;
                    case TextChunk chunk:
                        // Streamed text is the fallback answer when no completion event carries
                        // final text.
                        output.Append(chunk.Delta);
                        break;
                    case ToolCallStarted call:
                        // The start receipt is saved with the call's input before the tool's
                        // outcome is known.
                        await SaveReceiptAsync(attempt, call.ToolCallId, call.ToolName, call.SideEffect, call.Input.ToJsonString(), null).ConfigureAwait(false);
                        break;
                    case ToolCallCompleted done:
                        await SaveReceiptAsync(attempt, done.ToolCallId, done.ToolName, done.SideEffect, null, done).ConfigureAwait(false);
                        break;
                    case TurnCompleted completed:
                        // A completion without final text keeps any earlier final text.
                        finalText = completed.FinalText ?? finalText;
                        // An abort counts as an interruption, not a failure, even when an error is
                        // also set.
                        if (completed.Aborted) interrupted = true;
                        else if (completed.Error is not null) failure = completed.ErrorMessage ?? completed.Error;
                        break;
                    case TurnErrored errored:
                        failure = errored.Message;
                        break;
                    case TurnAbandoned abandoned:
                        failure = abandoned.Reason;
                        break;
                    case CodingLanesExhausted exhausted:
                        failure = exhausted.Reason;
                        break;
                }
                // Every event is relayed, including kinds the switch ignores, after its receipt
                // has been saved.
                yield return turnEvent;
            }
        }
        // The heartbeat is stopped and awaited so it cannot renew or cancel anything after the
        // turn ends.
        heartbeatStop.Cancel();
        await heartbeat.ConfigureAwait(false);

        // Interruption is checked before failure, so a turn that both failed and lost its lease is
        // recorded as Interrupted.
        if (interrupted || ct.IsCancellationRequested || attempt.LeaseLost)
        {
            // A user control already released the lease, so this only records an attempt cut short otherwise.
            yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.Interrupted)
            {
                LastFailure = attempt.LeaseLost ? "The goal's lease lapsed during the attempt." : "The attempt was stopped.",
                MadeProgress = attempt.ToolCalls > 0,
            }, observe: false).ConfigureAwait(false);
            yield break;
        }
        // Failed with observe set, so the blocker observer can look at the saved receipts for a
        // repeated failure.
        if (failure is not null)
        {
            yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.Failed)
            {
                LastFailure = failure,
                ContinuationFeedback = "The last attempt failed. Continue from the saved results without repeating completed actions.",
                MadeProgress = attempt.ToolCalls > 0,
            }, observe: true).ConfigureAwait(false);
            yield break;
        }

        // Final text wins over the streamed chunks; an empty answer is replaced so the judge
        // always gets some text.
        var answer = finalText ?? output.ToString();
        if (string.IsNullOrWhiteSpace(answer)) answer = "The attempt gave no answer text.";
        var checkedAt = _time.GetUtcNow();
        // CancellationToken.None is used so a cancellation arriving after the turn cannot lose the
        // saved answer.
        await _store.SaveVerificationCandidateAsync(goal.Id, lease.LeaseToken, answer, checkedAt, CancellationToken.None).ConfigureAwait(false);
        // ReleaseLease false keeps the lease through judging; the heartbeat has already stopped,
        // so judging has only the time left on the last renewal.
        await _store.ApplyTransitionAsync(goal.Id, lease.LeaseToken,
            new ContinualObjectiveTransition(ContinualObjectiveStatus.Evaluating, null, ReleaseLease: false) { LastOutput = answer },
            CancellationToken.None).ConfigureAwait(false);
        var evaluating = await _store.GetAsync(goal.Id, CancellationToken.None).ConfigureAwait(false) ?? goal;
        yield return new CodingGoalChanged(attempt.TurnId, evaluating);

        // The judge's own cancellation still honours the caller's token.
        var verdict = await JudgeAsync(evaluating, answer, provider, model, ct).ConfigureAwait(false);
        switch (verdict.Outcome)
        {
            case ContinualAcceptanceOutcome.Complete:
                yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.Completed)
                {
                    ContinuationFeedback = verdict.Reason,
                    LastOutput = answer,
                }, observe: false).ConfigureAwait(false);
                yield break;
            case ContinualAcceptanceOutcome.NeedsMore:
                // Output identical to the last saved output (same SHA-256 fingerprint) counts as
                // no progress, even with new tool calls.
                var repeated = evaluating.LastOutputFingerprint is { } last && last == Fingerprint(answer);
                var madeProgress = attempt.ToolCalls > 0 && !repeated;
                // An armed wait that suspends when idle parks the goal: the store turns a scheduled retry into that wait.
                var parks = CodingGoalPayload.Read(evaluating).EmailWaits.Any(w => w.State == "Armed" && w.SuspendWhenIdle);
                // Example: ConsecutiveNoProgress 2 plus this attempt gives 3, which reaches the
                // limit of 3 and fails the goal; a goal that parks on an armed wait is never
                // failed here.
                if (!parks && !madeProgress && evaluating.ConsecutiveNoProgress + 1 >= MaxAttemptsWithoutProgress)
                {
                    yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.Failed)
                    {
                        LastFailure = $"The goal made no progress in {MaxAttemptsWithoutProgress} attempts. Last check: {verdict.Reason}",
                        ContinuationFeedback = verdict.Reason,
                        LastOutput = answer,
                        MadeProgress = false,
                    }, observe: true).ConfigureAwait(false);
                    yield break;
                }
                // Continuing lets RunAsync start the next attempt; RetryScheduled lets the store
                // turn the retry into the armed email wait.
                await _store.ApplyTransitionAsync(goal.Id, lease.LeaseToken,
                    new ContinualObjectiveTransition(parks ? ContinualObjectiveStatus.RetryScheduled : ContinualObjectiveStatus.Continuing, _time.GetUtcNow())
                    {
                        ContinuationFeedback = verdict.Reason,
                        LastOutput = answer,
                        MadeProgress = madeProgress,
                    }, CancellationToken.None).ConfigureAwait(false);
                // Leaving without setting Stopped is what makes RunAsync loop again.
                if (await _store.GetAsync(goal.Id, CancellationToken.None).ConfigureAwait(false) is { } continuing)
                    yield return new CodingGoalChanged(attempt.TurnId, continuing);
                yield break;
            default:
                // Any other outcome, including a judge that was unavailable, leaves the answer
                // awaiting verification, with the reason saved as both failure and feedback.
                yield return await StopAsync(attempt, new ContinualObjectiveTransition(ContinualObjectiveStatus.PendingVerification)
                {
                    LastFailure = verdict.Reason,
                    ContinuationFeedback = verdict.Reason,
                    LastOutput = answer,
                }, observe: false).ConfigureAwait(false);
                yield break;
        }
    }

    /// <summary>
    /// The attempt's request: the first attempt of a run keeps the caller's message, a later one (or a
    /// continuation) restates the objective with the saved guidance; the host's goal policy has the last word.
    /// </summary>
    private async Task<CodingTurnRequest> PrepareAsync(CodingTurnRequest template, ContinualObjectiveSnapshot goal, bool first,
        CancellationToken ct)
    {
        // A template marked as a continuation is restated even on a run's first attempt.
        var continuing = !first || template.IsContinuation;
        var message = template.UserMessage;
        if (continuing)
        {
            // The restated message carries the saved objective, the last check's guidance and the
            // last failure, each only when present.
            var text = new StringBuilder("Continue working toward this saved goal until it is complete:\n")
                .AppendLine(goal.ObjectiveText);
            if (!string.IsNullOrWhiteSpace(goal.ContinuationFeedback))
                text.AppendLine().Append("Guidance from the last check: ").AppendLine(goal.ContinuationFeedback);
            if (!string.IsNullOrWhiteSpace(goal.LastFailure))
                text.AppendLine().Append("The last attempt stopped on: ").AppendLine(goal.LastFailure);
            text.AppendLine().Append("Build on the work already saved; do not repeat completed actions.");
            message = text.ToString();
        }
        if (_mailbox is not null)
        {
            // Only messages still Pending or Delivered among those read are counted, and just a
            // count is added to the message.
            var thread = await _mailbox.ReadAsync(goal.Id, 0, 200, ct).ConfigureAwait(false);
            var waiting = thread.Messages.Count(item => item.State is GoalDeliveryState.Pending or GoalDeliveryState.Delivered);
            if (waiting > 0)
                message += $"\n\n{waiting} message(s) from the user wait in this goal's inbox. Read them with goal_messages.read and reply with goal_messages.reply at a natural stopping point.";
        }
        // AuthenticatedOriginalUserMessage is always the saved objective, whatever message text
        // the attempt uses.
        var request = template with
        {
            UserMessage = message,
            AuthenticatedOriginalUserMessage = goal.ObjectiveText,
            GoalId = goal.Id,
            GoalLeaseToken = goal.LeaseToken,
            IsContinuation = continuing,
            LocalInferenceOnly = template.LocalInferenceOnly || CodingGoalPayload.Read(goal).LocalInferenceOnly,
            Attachments = template.Attachments.Count > 0 ? template.Attachments : CodingGoalPayload.Read(goal).Attachments,
        };
        // The policy's result is used as is; an exception here fails the goal in AttemptAsync.
        return _requestPolicy is null ? request : await _requestPolicy.PrepareAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>The judge's verdict, after the host's receipt check; a judge that fails gives no verdict.</summary>
    private async Task<ContinualAcceptanceVerdict> JudgeAsync(ContinualObjectiveSnapshot goal, string answer, string? provider,
        string? model, CancellationToken ct)
    {
        try
        {
            // A reason from the receipt verifier turns the verdict into NeedsMore with that
            // reason, and the acceptance service is not called.
            if (_receiptVerifier is not null && await _receiptVerifier.VerifyAsync(goal, ct).ConfigureAwait(false) is { } unproven)
                return new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.NeedsMore, unproven);
            return await _acceptance.EvaluateAsync(
                new ContinualAcceptanceRequest(goal.Id, goal.ObjectiveText, answer, provider, model) { Objective = goal },
                ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // EvaluationUnavailable falls into the default case of AttemptAsync, so the goal waits
            // in PendingVerification instead of failing.
            return new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.EvaluationUnavailable,
                "The goal result is saved, but it could not be checked: " + exception.Message)
            {
                EvaluationUnavailable = true,
            };
        }
    }

    /// <summary>Ends the attempt with <paramref name="transition"/> and reports the goal as it then stands.</summary>
    private async Task<TurnEvent> StopAsync(Attempt attempt, ContinualObjectiveTransition transition, bool observe)
    {
        // Set first, so RunAsync ends its loop even if the store write below throws.
        attempt.Stopped = true;
        var id = attempt.Lease.ObjectiveId;
        // CancellationToken.None makes sure the stop is saved even after the caller cancelled.
        await _store.ApplyTransitionAsync(id, attempt.Lease.LeaseToken, transition, CancellationToken.None).ConfigureAwait(false);
        // The lease's snapshot is the fallback when the goal can no longer be read.
        var goal = await _store.GetAsync(id, CancellationToken.None).ConfigureAwait(false) ?? attempt.Lease.Snapshot;
        // Only stops that may reveal a repeated harness failure ask the observer to look.
        if (observe && _blockerObserver is not null) await _blockerObserver.ObserveAsync(goal, CancellationToken.None).ConfigureAwait(false);
        return new CodingGoalChanged(attempt.TurnId, goal);
    }

    /// <summary>Saves a tool call's receipt: dispatched when it starts, completed with its result when it ends.</summary>
    private async Task SaveReceiptAsync(Attempt attempt, string callId, string toolName, ToolSideEffect? sideEffect, string? input,
        ToolCallCompleted? done)
    {
        var now = _time.GetUtcNow();
        // A completion reuses the receipt saved at start, keeping its input, start time and class;
        // a completion with no start seen creates a dispatched receipt with no input.
        var receipt = attempt.Receipts.TryGetValue(callId, out var started)
            ? started
            : new ContinualToolReceipt(attempt.Lease.ObjectiveId, attempt.Lease.Attempt, 0, callId, toolName,
                ContinualToolReceiptState.Dispatched, Classify(toolName, sideEffect), input, null, false, now) { WasDispatched = true };
        // Every save takes the next sequence, so a completed receipt sorts after its own start and
        // after every earlier call.
        receipt = done is null
            ? receipt with { Sequence = ++attempt.Sequence }
            : receipt with
            {
                Sequence = ++attempt.Sequence,
                State = ContinualToolReceiptState.Completed,
                Result = done.Result,
                IsError = done.IsError,
                CompletedAtUtc = now,
                LocalProcessCompleted = true,
            };
        attempt.Receipts[callId] = receipt;
        // Only completed calls count toward progress; started-but-unfinished ones do not.
        if (done is not null) attempt.ToolCalls++;
        // CancellationToken.None so a receipt is still saved while the turn is being cancelled.
        await _store.UpsertReceiptAsync(attempt.Lease.ObjectiveId, attempt.Lease.LeaseToken, receipt, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>What a call may change: the lane's word, else the registered tool's, else a local write.</summary>
    private ContinualSideEffectClass Classify(string toolName, ToolSideEffect? sideEffect) =>
        (sideEffect ?? _capabilities?.All().FirstOrDefault(tool => tool.ToolId == toolName)?.SideEffect) switch
        {
            ToolSideEffect.None or ToolSideEffect.ReadOnly or ToolSideEffect.Read => ContinualSideEffectClass.ReadOnly,
            ToolSideEffect.Network or ToolSideEffect.ShellNetwork or ToolSideEffect.External or ToolSideEffect.ExternalWrite or
                ToolSideEffect.Mixed => ContinualSideEffectClass.ExternalAction,
            _ => ContinualSideEffectClass.LocalWrite,
        };

    /// <summary>Renews the lease while the attempt runs; a lease that can no longer be renewed stops the attempt.</summary>
    private async Task KeepLeaseAsync(Attempt attempt, CancellationTokenSource attemptCts, CancellationToken stop)
    {
        try
        {
            while (true)
            {
                // Waits on the injected TimeProvider; stopping the wait through the stop token
                // ends the loop through the catch below.
                await Task.Delay(LeaseDuration / 3, _time, stop).ConfigureAwait(false);
                var now = _time.GetUtcNow();
                // A refused heartbeat means the lease is gone, so the attempt is cancelled rather
                // than left running without one.
                if (!await _store.HeartbeatAsync(attempt.Lease.ObjectiveId, attempt.Lease.LeaseToken, now, now + LeaseDuration, stop)
                        .ConfigureAwait(false))
                {
                    // Set before cancelling, so AttemptAsync records the lapse as the reason for
                    // the interruption.
                    attempt.LeaseLost = true;
                    await attemptCts.CancelAsync().ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// With no host lifetime, every goal is admitted; otherwise the host must not be stopping and
    /// must own its profile.
    /// </summary>
    private bool HostAdmits() => _hostLifetime is null || (_hostLifetime.Stopping is null && _hostLifetime.OwnsProfile);

    /// <summary>
    /// A lowercase hex SHA-256 of the UTF-8 text, compared against the goal's saved
    /// LastOutputFingerprint.
    /// </summary>
    private static string Fingerprint(string output) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(output)));

    /// <summary>One claimed attempt's running state.</summary>
    private sealed class Attempt(ContinualObjectiveLease lease, string turnId)
    {
        public ContinualObjectiveLease Lease { get; } = lease;
        public string TurnId { get; } = turnId;
        /// <summary>
        /// Keyed by tool call id with exact comparison, so a completion finds the receipt saved at
        /// its start.
        /// </summary>
        public Dictionary<string, ContinualToolReceipt> Receipts { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts after the goal's last saved sequence, so this attempt's receipts number after
        /// everything already stored.
        /// </summary>
        public long Sequence { get; set; } = lease.Snapshot.LastEventSequence;
        public int ToolCalls { get; set; }
        /// <summary>
        /// Written by the heartbeat task and read by AttemptAsync after the heartbeat has been
        /// awaited.
        /// </summary>
        public bool LeaseLost { get; set; }
        /// <summary>
        /// Tells RunAsync whether to end the run after the attempt.
        /// </summary>
        public bool Stopped { get; set; }
    }
}

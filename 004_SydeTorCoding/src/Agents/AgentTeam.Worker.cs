using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>
    /// Reports what a running agent of this window is doing. Ignored unless this
    /// window owns that agent and it is running.
    /// </summary>
    public void ReportActivity(string conversationId, string? activity, int toolCalls)
    {
        lock (_gate)
        {
            // Ignored unless Running, so a late report cannot revive a finished agent.
            if (!_records.TryGetValue(conversationId, out var record) || record.Owner != _instance
                || record.State != AgentState.Running)
                return;
            var bounded = Bound(activity, 120);
            // A report with nothing new is dropped, so frequent progress calls do not flood
            // listeners with Notify.
            if (record.Activity == bounded && record.ToolCalls == toolCalls)
                return;
            // Only in memory, not saved.
            _records[conversationId] = record with
            {
                Activity = bounded,
                ToolCalls = toolCalls,
                UpdatedUtc = Now,
            };
        }

        // Not persisted on every step: the store records the lifecycle, and a
        // crash mid-turn is reported by the next window as interrupted.
        Notify();
    }

    /// <summary>
    /// Records the host's latest look at an agent's runtime (kept in memory only). An older look
    /// than the one recorded is ignored.
    /// </summary>
    public void ReportRuntime(string conversationId, SydeTor.Abstractions.Agents.AgentRuntimeObservation observation)
    {
        lock (_gate)
        {
            if (!_records.TryGetValue(conversationId, out var record) || record.Owner != _instance
                || record.RuntimeStatus?.Sequence >= observation.Sequence)
                return;
            _records[conversationId] = record with { RuntimeStatus = observation };
        }

        Notify();
    }

    public void ReportTurnStarted(string conversationId)
    {
        lock (_gate)
        {
            // Lets the host report a turn it started itself, such as a queued agent's, without
            // counting it twice when the pump already marked it Running.
            if (!_records.TryGetValue(conversationId, out var record) || record.Owner != _instance
                || record.State == AgentState.Running)
                return;
            record = record with
            {
                State = AgentState.Running,
                Turns = record.Turns + 1,
                StartedUtc = Now,
                FinishedUtc = null,
                UpdatedUtc = Now,
                Activity = "Working",
                Error = null,
                ResultDelivered = false,
            };
            _records[conversationId] = record;
            SaveUnlocked(record);
        }

        Notify();
    }

    /// <summary>
    /// Reports how the turn the host ran ended, and starts whatever that frees.
    /// A parent that spawned agents and then stopped (a model easily does) is
    /// resumed once with what has finished, so its answer can build on them
    /// rather than ending as if nothing had been delegated.
    /// </summary>
    public async Task ReportTurnFinishedAsync(string conversationId, AgentTurnOutcome outcome, CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false);

        string? parentToReactivate = null;
        AgentWorktree? inspected = null;
        // Read before the lock and before the worktree is inspected; the record may change
        // meanwhile, which the locked block below accepts.
        var worktree = Get(conversationId)?.Worktree;

        // Read outside the lock: git takes time, and every other operation on this
        // team waits behind the lock for as long as it is held. A parent that
        // finished before its isolated child only learns about the branch from this
        // answer, so it has to be in it.
        if (worktree is not null)
        {
            try
            {
                var status = await AgentWorktrees.InspectAsync(worktree, ct).ConfigureAwait(false);
                inspected = worktree with
                {
                    HasUncommittedChanges = status.HasUncommittedChanges,
                    CommitsAhead = status.CommitsAhead,
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(
                    "Could not inspect agent {Agent}'s worktree ({Error}).", conversationId, ex.GetType().Name);
            }
        }

        lock (_gate)
        {
            // An interruption is the newer fact: the turn that was running when the
            // workspace closed reports itself cancelled, and that must not replace
            // the Interrupted state the operator sees.
            if (_records.TryGetValue(conversationId, out var record) && record.Owner == _instance
                && (record.State != AgentState.Interrupted || !outcome.Cancelled))
            {
                parentToReactivate = record.ParentId;
                var previous = record;
                // At least 500 characters are kept whatever the option says. Example: limit 500
                // and a 700-character answer gives 500 characters plus the truncation marker.
                var limit = Math.Max(500, Options.MaxResultCharacters);
                // Cancelled wins over everything; MoreQueued keeps the agent Running and counts a
                // new turn; an error counts only when the turn did not complete.
                var state = outcome.Cancelled
                    ? AgentState.Cancelled
                    : outcome.MoreQueued ? AgentState.Running
                    : outcome.Error is not null && !outcome.Completed ? AgentState.Failed
                        : AgentState.Idle;
                record = record with
                {
                    State = state,
                    Result = outcome.FinalText is { Length: > 0 } text
                        ? text.Length <= limit
                            ? text : text[..limit] + "\n[result truncated]"
                        : record.Result,
                    Error = state == AgentState.Idle ? null : outcome.Error ?? (outcome.Cancelled ? "Stopped." : null),
                    Activity = state == AgentState.Running ? "Working" : null,
                    FinishedUtc = state == AgentState.Running ? null : Now,
                    Turns = state == AgentState.Running ? record.Turns + 1 : record.Turns,
                    UpdatedUtc = Now,
                    ToolCalls = Math.Max(record.ToolCalls, outcome.ToolCalls),
                    ResultDelivered = false,
                    Worktree = inspected ?? record.Worktree,
                };
                _records[conversationId] = record;
                SaveUnlocked(record);
                MarkSettledUnlocked(previous, record);
            }
        }

        Notify();
        // A finished turn frees a slot, so the queue is drained before any hand-back.
        await PumpAsync().ConfigureAwait(false);

        // First the agent's own finished children are handed back to it, then this
        // agent's result to its parent; each hand-back waits until nothing under
        // that conversation is still working.
        await TryHandBackAsync(conversationId, ct).ConfigureAwait(false);

        // The parent id is captured whatever the parent is; TryHandBackAsync then checks whether
        // anything is ready.
        if (parentToReactivate is not null)
            await TryHandBackAsync(parentToReactivate, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes queued agents while capacity is free. Each agent runs on its own
    /// task, so concurrent agents do not serialise behind one another.
    /// </summary>
    private async Task PumpAsync()
    {
        while (true)
        {
            IAgentTeamHost? host;
            AgentRecord record;
            string prompt;
            lock (_gate)
            {
                host = _host;
                if (host is null)
                    return;

                // Counts only this window's running agents; other windows' agents do not use this
                // window's slots.
                if (_records.Values.Count(r => r.State == AgentState.Running && r.Owner == _instance)
                    >= Math.Max(1, Options.MaxRunning))
                    return;

                // Oldest update first, which is roughly first in, first out; a message that
                // requeues an agent moves it to the back.
                var next = _records.Values
                    .Where(r => r.State == AgentState.Queued && r.Owner == _instance && r.Pending.Count > 0)
                    .OrderBy(r => r.UpdatedUtc)
                    .FirstOrDefault();
                if (next is null || !TryAdmitWorkUnlocked(next.Id))
                    return;

                // The first pending prompt is the brief or first message; the rest go to the host
                // right after it within the same start.
                prompt = next.Pending[0];
                record = next with
                {
                    State = AgentState.Running,
                    Pending = next.Pending.Skip(1).ToList(),
                    Turns = next.Turns + 1,
                    StartedUtc = Now,
                    FinishedUtc = null,
                    UpdatedUtc = Now,
                    Activity = "Starting",
                    ResultDelivered = false,
                };
                _records[record.Id] = record;
                SaveUnlocked(record);
            }

            Notify();

            bool ok;
            try
            {
                // The start is not cancelled by the caller's token, only by the team's lifetime,
                // so a caller's timeout cannot strand an agent as Running with no turn behind it.
                ok = await host.StartTurnAsync(record.Id, prompt, record.Lane, record.Model, _lifetime.Token)
                    .ConfigureAwait(false);

                // A brief and its follow-ups go to the same session back to back.
                foreach (var extra in record.Pending)
                    ok &= await host.StartTurnAsync(record.Id, extra, record.Lane, record.Model, _lifetime.Token)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Window is shutting down; the agent is left interrupted so it can
                // be continued with a message.
                lock (_gate)
                {
                    // Only a record still Running is marked; one that a turn report already
                    // settled stays as it is.
                    if (_records.TryGetValue(record.Id, out var current) && current.State == AgentState.Running)
                    {
                        var previous = current;
                        current = current with
                        {
                            State = AgentState.Interrupted,
                            Activity = null,
                            Pending = Array.Empty<string>(),
                            FinishedUtc = Now,
                            UpdatedUtc = Now,
                            ResultDelivered = false,
                            Error = "Stopped while the agent was starting. Send it a message to continue.",
                        };
                        _records[record.Id] = current;
                        SaveUnlocked(current);
                        MarkSettledUnlocked(previous, current);
                    }
                }

                Notify();
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Agent {Agent} could not start ({Error}).", record.Id, ex.GetType().Name);
                ok = false;
            }

            // The follow-ups now belong to the host; a start that failed leaves the
            // agent failed. Either way the next queued agent may still be startable.
            lock (_gate)
            {
                if (_records.TryGetValue(record.Id, out var current))
                {
                    var previous = current;
                    // Success clears the pending prompts, since the host now holds them; state
                    // stays as reported. Failure marks Failed without clearing them.
                    current = ok
                        ? current with { Pending = Array.Empty<string>() }
                        : current with
                        {
                            State = AgentState.Failed,
                            Activity = null,
                            Error = "The agent could not start. Open its session for details.",
                            FinishedUtc = Now,
                            UpdatedUtc = Now,
                        };
                    _records[record.Id] = current;
                    SaveUnlocked(current);
                    MarkSettledUnlocked(previous, current);
                }
            }

            // The loop continues, so one failed start does not stop the queued agents behind it.
            Notify();
        }
    }

    /// <summary>
    /// Hands the finished results of a conversation's agents back to it, once the
    /// conversation is idle and none of its agents is still working. The results
    /// are marked delivered before they are sent, so a concurrent hand-back does not
    /// repeat them, and marked undelivered again when the host does not take them.
    /// </summary>
    private async Task TryHandBackAsync(string conversationId, CancellationToken ct)
    {
        IAgentTeamHost? host;
        lock (_gate)
        {
            host = _host;
        }

        // A busy conversation will report its own turn end later, and that report tries the
        // hand-back again.
        if (host is null || host.IsBusy(conversationId))
            return;

        List<AgentRecord> finished;
        lock (_gate)
        {
            // The host may have been swapped while IsBusy ran; finalising belongs to the window
            // now attached.
            if (!ReferenceEquals(_host, host))
                return;
            // A queued conversation will take a turn anyway, and a cancelled one should not be
            // revived by a hand-back.
            if (_records.TryGetValue(conversationId, out var self)
                && self.State is AgentState.Queued or AgentState.Cancelled)
                return;

            var children = _records.Values
                .Where(r => r.ParentId == conversationId && r.Owner == _instance && !r.Independent)
                .ToList();
            // Waits for every child subtree; delivering some children now would split the results
            // across several turns.
            if (children.Count == 0 || children.Any(c => IsActiveUnlocked(c.Id, 0)))
                return;

            // Cancelled children are never handed back; only Idle, Failed and Interrupted results
            // are sent, oldest first.
            finished = children
                .Where(c => c.IsTerminal && !c.ResultDelivered && c.State != AgentState.Cancelled)
                .OrderBy(c => c.CreatedUtc)
                .ToList();
            if (finished.Count == 0)
                return;

            foreach (var child in finished)
            {
                // Marked under the lock before delivery, so a concurrent hand-back finds nothing
                // to send.
                var delivered = _records[child.Id] with { ResultDelivered = true };
                _records[child.Id] = delivered;
                SaveUnlocked(delivered);
            }
        }

        Notify();

        bool accepted;
        string reason = "The conversation did not take the results.";
        try
        {
            // The host is called outside the lock; false, or any failure other than cancellation,
            // puts the results back as undelivered.
            accepted = await host.DeliverAsync(conversationId, AgentTeamPrompts.HandBack(finished), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                "Could not hand agent results back to {Conversation} ({Error}).",
                conversationId, ex.GetType().Name);
            accepted = false;
            reason = ex.Message;
        }

        if (accepted)
        {
            MarkHandedBack(finished);
            return;
        }

        // Undone only when DeliverAsync returns false or throws something other than cancellation.
        // A cancellation propagates and leaves the children marked delivered.
        lock (_gate)
        {
            foreach (var child in finished)
            {
                if (_records.TryGetValue(child.Id, out var current))
                {
                    current = current with
                    {
                        ResultDelivered = false,
                        Handoff = NextHandoff(current, AgentHandoffState.Blocked, reason),
                    };
                    _records[child.Id] = current;
                    SaveUnlocked(current);
                }
            }
        }

        Notify();
        await RaiseHandoffBlockedAsync(finished).ConfigureAwait(false);
    }
}

using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>
    /// Creates and starts an agent, or queues it when too many are already running.
    ///
    /// The conversation is created under the parent (so it sits in the session
    /// index directly beneath it and opens like any conversation); the handle is
    /// returned even when the host then fails to take the start.
    /// </summary>
    public async Task<AgentRecord> SpawnAsync(string parentId, AgentSpawnRequest request, CancellationToken ct = default)
    {
        // Records from the store must be loaded first; otherwise the depth and per-session counts
        // below would read an empty table.
        await InitializeAsync(ct).ConfigureAwait(false);

        ArgumentNullException.ThrowIfNull(request);
        if (!AgentIds.IsValid(parentId))
            throw new InvalidOperationException("Agents can be started only from a conversation turn.");

        var options = Options;
        if (!options.Enabled)
            throw new InvalidOperationException("Agents are turned off in settings.");

        var task = Bound(request.Task, 32000) ?? throw new ArgumentException("Describe the agent's task.");
        var host = RequireHost();

        string rootId;
        int depth;
        lock (_gate)
        {
            var parent = _records.GetValueOrDefault(parentId);
            // A parent that is not an agent is the root conversation itself, so its first agents
            // are depth 1. Example: MaxDepth 2 lets a depth-1 agent spawn, but not a depth-2 one.
            rootId = parent?.RootId ?? parentId;
            depth = (parent?.Depth ?? 0) + 1;

            if (depth > Math.Max(1, options.MaxDepth))
                throw new InvalidOperationException(
                    $"Agents may nest only {Math.Max(1, options.MaxDepth)} level(s) deep. Do this part yourself.");

            // The limit covers the whole tree under the root and counts terminal agents too, so
            // only forgetting an agent frees a slot.
            var inTree = _records.Values.Count(r => r.RootId == rootId);
            if (inTree >= Math.Max(1, options.MaxAgentsPerSession))
                throw new InvalidOperationException(
                    $"This session already started {options.MaxAgentsPerSession} agents. Reuse one with agents.send, or do the work yourself.");
        }

        // A named role's definition is read before anything is created: an agent's
        // conversation sits in the session index straight away, so finding out that
        // "reveiwer" is a typo must not leave an empty session behind.
        AgentDefinition? definition = null;
        var roleName = Bound(request.Agent, 64);
        if (roleName is not null)
        {
            definition = Definitions is null ? null : await Definitions.FindAsync(parentId, roleName, ct).ConfigureAwait(false);
            if (definition is null)
            {
                // The list of known roles is read only to write the error message.
                var known = Definitions is null ? [] : await Definitions.ListAsync(parentId, ct).ConfigureAwait(false);
                throw new ArgumentException(known.Count == 0
                    ? $"No agent role named \"{roleName}\" is defined (add agents/<name>.md). Start the agent without a role."
                    : $"No agent role named \"{roleName}\". Known roles: {string.Join(", ", known.Select(d => d.Name))}.");
            }
        }

        // An explicit title wins; otherwise the role name prefixes the first line of the task,
        // e.g. "reviewer: Check the parser".
        var title = Bound(request.Title, 80) ?? (definition is null ? TitleFrom(task) : definition.Name + ": " + TitleFrom(task));
        var lane = Bound(request.Lane, 100) ?? definition?.Lane;
        var model = Bound(request.Model, 200) ?? definition?.Model;

        // A request without its own isolation uses the role's; a role's options exist
        // to be applied, and an explicit request can still opt out or in.
        var isolation = AgentIsolation.Normalize(request.Isolation ?? definition?.Isolation);

        // The limits above were checked before the host call and the lock is released across it,
        // so concurrent spawns can each pass the count checks and go past the limit.
        var conversation = await host.CreateAgentConversationAsync(
            new AgentConversationRequest(parentId, title, lane, model, isolation), ct).ConfigureAwait(false);
        var id = conversation.Id;
        if (!AgentIds.IsValid(id))
            throw new InvalidOperationException("The host returned an invalid conversation id.");

        // An isolated agent must never run in the shared checkout, so a missing worktree aborts
        // the start. The conversation the host already created is left behind.
        if (isolation is not null && conversation.Worktree is null)
            throw new InvalidOperationException(
                "The host did not create the requested worktree; the agent was not started.");

        var now = Now;
        var record = new AgentRecord
        {
            Id = id,
            ParentId = parentId,
            RootId = rootId,
            Depth = depth,
            Title = title,
            Task = task,
            Lane = lane,
            Model = model,
            State = AgentState.Queued,
            CreatedUtc = now,
            UpdatedUtc = now,
            Pending = new List<string>
            {
                AgentTeamPrompts.Brief(
                    title, task, depth, depth < options.MaxDepth,
                    conversation.Worktree, definition, request.Independent),
            },
            Owner = _instance,
            Worktree = conversation.Worktree,
            Agent = definition?.Name,
            AllowedTools = definition?.Tools ?? [],
            Independent = request.Independent,
        };

        lock (_gate)
        {
            _records[id] = record;
            SaveUnlocked(record);
        }

        Notify();

        await PumpAsync().ConfigureAwait(false);
        // Re-read after the pump, so the caller sees Running or Failed instead of the Queued
        // snapshot.
        return Get(id) ?? record;
    }

    /// <summary>
    /// Sends an agent something new. A running agent picks it up at its next
    /// continuation boundary (Claude Code's SendMessage lands at its next tool
    /// round, not mid-generation); an idle one answers in a turn of its own. The
    /// sender is checked as the parent, so agents cannot message one another.
    /// </summary>
    public async Task<AgentRecord> SendAsync(string ownerId, string agentId, string message, CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false);
        var text = Bound(message, 32000) ?? throw new ArgumentException("Write the message to send.");

        var host = RequireHost();
        AgentRecord record;
        bool queued;
        lock (_gate)
        {
            // Owned throws unless the caller is the parent and this window is the owner.
            record = Owned(ownerId, agentId);

            // A message always lands: the pump gives it its own turn if the
            // agent is otherwise idle. That makes follow-ups a queue, like the
            // chat's own composer. A running agent's host takes it directly.
            queued = record.State == AgentState.Running;
            // Any state other than Running, including Failed and Interrupted, is requeued with the
            // message appended, which is how a stopped agent is continued.
            if (!queued)
            {
                record = record with
                {
                    State = AgentState.Queued,
                    Pending = [.. record.Pending, text],
                    Error = null,
                    UpdatedUtc = Now,
                    ResultDelivered = false,
                };
                _records[agentId] = record;
                SaveUnlocked(record);
            }
        }

        if (queued)
        {
            // The host is called outside the lock; the record returned is the snapshot from before
            // the message was sent.
            if (!await host.StartTurnAsync(agentId, text, record.Lane, record.Model, ct).ConfigureAwait(false))
                throw new InvalidOperationException("The agent could not take the message. Check its session.");
            return record;
        }

        Notify();
        await PumpAsync().ConfigureAwait(false);
        return Get(agentId) ?? record;
    }

    /// <summary>
    /// Stops an agent and everything it spawned. The running part is cancelled;
    /// queued work is simply not taken. Without an owner any agent of this window
    /// may be stopped.
    /// </summary>
    public async Task<AgentRecord> CancelAsync(string? ownerId, string agentId, CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false);

        var ids = new List<string>();
        IAgentTeamHost? host;
        AgentRecord result;
        lock (_gate)
        {
            // With no owner given, the parent check is skipped; the ownership check below still
            // applies.
            var owned = ownerId is not null
                ? Owned(ownerId, agentId)
                : _records.GetValueOrDefault(agentId) ?? throw new InvalidOperationException("No agent with that id.");
            // Interruption stops work this window owns; a record owned by another
            // window describes work that window has, and it is not ours to stop.
            if (owned.Owner != _instance)
                throw new InvalidOperationException("That agent is running in another Lanverel Code window.");

            // The agent and all its descendants, independent ones included, up to Collect's cap.
            Collect(agentId, ids);
            foreach (var id in ids)
            {
                var record = _records[id];
                // Only queued records change state here. Running ones are cancelled through the
                // host, and their state arrives later through ReportTurnFinishedAsync.
                if (record.State == AgentState.Queued)
                {
                    var previous = record;
                    record = record with
                    {
                        State = AgentState.Cancelled,
                        Pending = Array.Empty<string>(),
                        Activity = null,
                        FinishedUtc = Now,
                        UpdatedUtc = Now,
                        ResultDelivered = false,
                    };
                    _records[id] = record;
                    SaveUnlocked(record);
                    MarkSettledUnlocked(previous, record);
                }
            }
            result = _records[agentId];
            host = _host;
        }

        foreach (var id in ids)
            host?.Cancel(id);

        Notify();
        return result;
    }

    /// <summary>
    /// Forgets a stopped agent: its record is deleted from the store and its
    /// worktree, if any, is removed when that is safe.
    ///
    /// Other Lanverel Code windows share the store and may own running agents; removing an
    /// agent out from under one would either leave that window acting on a
    /// conversation the team no longer knows, or delete its work mid-flight. Only the
    /// window that owns the agent may forget it, and unless <paramref name="force"/>
    /// is set, only once it and its descendants have stopped.
    /// </summary>
    public async Task<bool> ForgetAsync(string agentId, CancellationToken ct = default, bool force = false)
        => (await ForgetWithCleanupAsync(agentId, ct, force).ConfigureAwait(false)).Forgotten;

    /// <inheritdoc cref="ForgetAsync(string,CancellationToken,bool)"/>
    /// <remarks>
    /// Returns <see cref="AgentForgetResult.Forgotten"/> plus the result of removing
    /// the agent's worktree.
    /// <para>
    /// Cleanup failures are reported here rather than thrown.
    /// </para>
    /// </remarks>
    public async Task<AgentForgetResult> ForgetWithCleanupAsync(string agentId, CancellationToken ct = default, bool force = false)
    {
        await InitializeAsync(ct).ConfigureAwait(false);

        AgentWorktree? worktree;
        AgentRecord removed;
        IAgentTeamStore store;
        ILogger logger;
        Task<bool> deletion;

        lock (_gate)
        {
            // Another window's record, or a live agent or subtree without force, is left alone and
            // reported as not forgotten.
            if (!_records.TryGetValue(agentId, out var record) || record.Owner != _instance
                || !force && (!record.IsTerminal || IsActiveUnlocked(agentId, 0)))
                return new AgentForgetResult(false, null);

            removed = record;
            worktree = record.Worktree;
            // Removed from memory first so no reader sees it while the delete is pending; it is
            // put back if the delete fails.
            _records.Remove(agentId);
            store = _store;
            logger = _logger;

            // Store deletion is chained onto the saves queue so a save queued
            // earlier cannot resurrect the record after it was deleted.
            deletion = _saves.ContinueWith(async _ =>
            {
                try
                {
                    await store.DeleteAsync(agentId, CancellationToken.None).ConfigureAwait(false);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        "Could not delete agent {Agent} ({Error}).", agentId, ex.GetType().Name);
                    return false;
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            // Later saves are queued behind the delete. A save of another record is not held up by
            // a failed delete, because the delete's failure is caught.
            _saves = deletion;
        }

        Notify();
        if (!await deletion.ConfigureAwait(false))
        {
            lock (_gate)
                _records.TryAdd(agentId, removed);   // not forgotten; caller decides.
            Notify();
            return new AgentForgetResult(false, null);
        }

        if (worktree is null)
            return new AgentForgetResult(true, null);

        try
        {
            // The record is already gone from the store, so a worktree kept here belongs to no
            // agent record.
            var cleanup = await AgentWorktrees.TryRemoveAsync(worktree, ct).ConfigureAwait(false);
            if (!cleanup.Removed)
                _logger.LogInformation("{Cleanup}", cleanup.Message);
            return new AgentForgetResult(true, cleanup);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var cleanup = new AgentWorktreeCleanup(false,
                $"Kept the agent's worktree {worktree.Path} (branch {worktree.Branch}): {ex.Message}");
            _logger.LogInformation("{Cleanup}", cleanup.Message);
            return new AgentForgetResult(true, cleanup);
        }
    }
}

namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>
    /// Waits for agents to finish, until something completes or the timeout
    /// passes. A wait is bounded: polling-by-blocking is what turns a conversation
    /// into a script with sleeps in it.
    /// </summary>
    public async Task<IReadOnlyList<AgentRecord>> WaitAsync(
        string ownerId, IReadOnlyList<string> agentIds, bool all, TimeSpan timeout, CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false);
        // At least one second. A zero, negative or too long timeout uses the ceiling, so every
        // wait ends.
        var ceiling = TimeSpan.FromSeconds(Math.Max(1, Options.MaxWaitSeconds));
        if (timeout <= TimeSpan.Zero || timeout > ceiling)
            timeout = ceiling;

        IReadOnlyList<string> ids;
        lock (_gate)
        {
            // Explicit ids are checked for ownership and de-duplicated. With none given, the wait
            // covers this conversation's non-independent agents that are live or still
            // undelivered.
            ids = agentIds is { Count: > 0 }
                ? agentIds.Select(id => Owned(ownerId, id).Id).Distinct().ToList()
                : _records.Values.Where(r => r.ParentId == ownerId && !r.Independent && (!r.IsTerminal || !r.ResultDelivered))
                    .Select(r => r.Id).ToList();
        }

        if (ids.Count == 0)
            return Array.Empty<AgentRecord>();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        while (true)
        {
            TaskCompletionSource signal;
            lock (_gate)
            {
                signal = _signal;
                // "Settled" includes descendants: a terminal agent with a working child still
                // counts as active.
                var settled = ids.Count(id => !IsActiveUnlocked(id, 0));
                if (all ? settled == ids.Count : settled > 0)
                    break;
            }

            try
            {
                // The signal was read in the same locked block as the check, so a change after the
                // check completes this signal and the loop wakes.
                await signal.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break;          // the bound elapsed; report what there is
            }
        }

        // Marks as delivered only what came back finished, so a partial report leaves live agents
        // for a later wait or hand-back.
        return MarkDelivered(ids);
    }

    /// <summary>
    /// Reports an agent; a finished result is marked as delivered.
    /// </summary>
    public AgentRecord Status(string ownerId, string agentId)
    {
        lock (_gate)
        {
            // Checked for ownership only; a missing id throws here, so the [0] below always has an
            // element.
            Owned(ownerId, agentId);
        }

        return MarkDelivered(new[] { agentId })[0];
    }

    private IReadOnlyList<AgentRecord> MarkDelivered(IReadOnlyList<string> ids)
    {
        var result = new List<AgentRecord>();
        lock (_gate)
        {
            foreach (var id in ids)
            {
                if (_records.TryGetValue(id, out var record))
                {
                    // Delivery is recorded only once the whole subtree has stopped and only by the
                    // owning window, so a later hand-back does not repeat the result.
                    if (record.IsTerminal && !record.ResultDelivered && !IsActiveUnlocked(id, 0) && record.Owner == _instance)
                    {
                        record = record with { ResultDelivered = true };
                        _records[id] = record;
                        SaveUnlocked(record);
                    }
                    result.Add(record);
                }
            }
        }

        // Raised even when nothing changed, waking waiters for one more pass through their loop.
        Notify();
        return result;
    }

    private AgentRecord Owned(string ownerId, string agentId)
    {
        // Only the conversation that spawned the agent may control it; agents are addressed only
        // by their parent.
        if (!AgentIds.IsValid(agentId) || !_records.TryGetValue(agentId, out var record) || record.ParentId != ownerId)
            throw new InvalidOperationException("No agent with that id was started by this conversation. Use agents.list.");

        // Control acts on the live process, which belongs to the window that
        // owns it. Another window holds the same record in its own store.
        if (record.Owner != _instance)
            throw new InvalidOperationException("That agent is running in another Lanverel Code window.");

        return record;
    }
}

using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>All agents, newest first.</summary>
    public IReadOnlyList<AgentRecord> Snapshot()
    {
        lock (_gate)
        {
            // A copy ordered under the lock, so callers can enumerate it while agents change.
            return _records.Values.OrderByDescending(r => r.CreatedUtc).ToList();
        }
    }

    public AgentRecord? Get(string id)
    {
        lock (_gate)
        {
            return _records.GetValueOrDefault(id);
        }
    }

    /// <summary>Whether a conversation is an agent started through this team.</summary>
    public bool IsAgent(string conversationId)
    {
        lock (_gate)
        {
            return _records.ContainsKey(conversationId);
        }
    }

    /// <summary>How many agents are running right now.</summary>
    public int RunningCount
    {
        // Counts every window's running agents in the shared store; the pump's limit counts only
        // this window's.
        get { lock (_gate) return _records.Values.Count(r => r.State == AgentState.Running); }
    }

    /// <summary>Agents spawned directly by a conversation, newest first.</summary>
    public IReadOnlyList<AgentRecord> Children(string parentId, bool includeDelivered = true)
    {
        lock (_gate)
        {
            // With includeDelivered false, a terminal agent whose result was already delivered is
            // left out, while live agents always stay in.
            return _records.Values
                .Where(r => r.ParentId == parentId && (includeDelivered || !r.IsTerminal || !r.ResultDelivered))
                .OrderByDescending(r => r.CreatedUtc)
                .ToList();
        }
    }

    public bool IsActive(string id)
    {
        lock (_gate)
        {
            return IsActiveUnlocked(id, 0);
        }
    }

    /// <summary>
    /// Whether an agent is working — itself, or at least one non-independent,
    /// non-terminal descendant. Independent descendants are excluded so they never
    /// block a parent agent's return, forgetting, or hand-back.
    ///
    /// The walk re-reads <c>_records</c> at every level rather than carrying a
    /// queue built from an earlier snapshot, so a descendant that is gone
    /// resolves to "record absent → false".
    /// </summary>
    private bool IsActiveUnlocked(string id, int guard)
    {
        // The depth guard stops the walk after 16 levels and answers false, so a ParentId cycle in
        // stored data cannot recurse without end.
        if (guard > 16 || !_records.TryGetValue(id, out var record))
            return false;
        if (record.State is AgentState.Queued or AgentState.Running)
            return true;
        // Each level scans every record, so the cost is the number of records times the depth
        // walked.
        return _records.Values.Any(r =>
            r.ParentId == id && !r.Independent && IsActiveUnlocked(r.Id, guard + 1));
    }

    /// <summary>
    /// <paramref name="into"/> is maintained as an already-deduplicated set:
    /// the guard checks <c>Contains</c> before adding rather than deduplicating
    /// with <c>Distinct</c> after the walk, so the check is in the same
    /// expression as the membership test it guards.
    /// </summary>
    private void Collect(string id, List<string> into)
    {
        // Stops once more than 256 ids have been collected, so a cancel reaches at most that many
        // descendants. The Contains check also ends parent cycles.
        if (into.Contains(id) || into.Count > 256)
            return;
        into.Add(id);
        foreach (var child in _records.Values.Where(r => r.ParentId == id).Select(r => r.Id).ToList())
            Collect(child, into);
    }

    /// <summary>
    /// The host is read under the lock, but callers use it after the lock is released, so it may be
    /// detached by the time they call it.
    /// </summary>
    private IAgentTeamHost RequireHost()
    {
        lock (_gate)
        {
            return _host ?? throw new InvalidOperationException("Agents need an open workspace.");
        }
    }

    /// <summary>
    /// Must be called with _gate held: it reassigns _saves. The record passed in is captured as it
    /// is now, so later changes to _records do not change what is written.
    /// </summary>
    private void SaveUnlocked(AgentRecord record)
    {
        var store = _store;
        var logger = _logger;
        // ContinueWith with an async lambda returns a Task of Task; Unwrap makes the chain wait
        // for the inner save. TaskScheduler.Default keeps the write off any UI synchronisation
        // context.
        _saves = _saves.ContinueWith(
            async _ =>
            {
                try
                {
                    // CancellationToken.None: a state change that was already committed in memory
                    // is written even while the window is closing.
                    await store.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so one failed write never faults _saves
                    // and never stops the writes queued after it.
                    logger.LogWarning(
                        "Could not save agent {Agent} ({Error}).", record.Id, ex.GetType().Name);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Completes when every queued save has been written. Awaited on disposal,
    /// and lets a test drive the store and then observe its effect.
    /// </summary>
    public Task FlushAsync()
    {
        // Returns the tail as it is now; saves queued after this call are not waited for.
        lock (_gate)
        {
            return _saves;
        }
    }

    /// <summary>
    /// Wakes waiters and listeners: the current signal is swapped for a new one and
    /// the settled records are taken under <c>lock (_gate)</c>; then the old signal
    /// is completed, Changed is raised, and the agents that settled since the last
    /// call are handed to the AgentSettled subscribers.
    /// </summary>
    private void Notify()
    {
        // Signal, settled list and listeners are all used outside the lock, so a handler that
        // calls back into the team cannot deadlock.
        TaskCompletionSource tcs;
        List<AgentRecord>? toSettle = null;
        lock (_gate)
        {
            tcs = _signal;
            _signal = NewSignal();
            SyncRuntimeWorkUnlocked();
            if (_settled.Count > 0)
            {
                toSettle = _settled.ToList();
                _settled.Clear();
            }
        }

        // The signal was created with RunContinuationsAsynchronously, so waiters resume elsewhere
        // instead of running inside this call.
        tcs.TrySetResult();

        // Drain the _settled records to the host's AgentSettled subscribers so a
        // structured continuation can run on its own turn queue.
        Func<AgentRecord, Task>? settled;
        try
        {
            // Changed is raised before AgentSettled, as the AgentSettled contract states.
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("An agent change listener failed ({Error}).", ex.GetType().Name);
        }

        // The task is discarded: RaiseSettledAsync catches handler failures itself, and the caller
        // is never held up by a slow listener.
        if (toSettle is not null && (settled = AgentSettled) is not null)
            _ = RaiseSettledAsync(settled, toSettle);
    }

    /// <summary>
    /// Delivers conversation settlements outside the manager transition. This lets
    /// the structured adapter enqueue a continuation from the settlement event
    /// without running inside the caller, while preserving the manager record
    /// commit and its completion notification. A failing listener is logged and
    /// the others still run.
    /// </summary>
    private async Task RaiseSettledAsync(
        Func<AgentRecord, Task> handlers, List<AgentRecord> settled)
    {
        // Yields first, so no handler runs on the thread that reported the transition.
        await Task.Yield();
        foreach (var record in settled)
        {
            // Each handler is invoked on its own; a plain delegate call would stop at the first
            // exception and would await only the last handler's task.
            foreach (var arrived in handlers.GetInvocationList().Cast<Func<AgentRecord, Task>>())
            {
                try
                {
                    await arrived(record).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        "An agent settlement listener failed for {Agent} ({Error}).",
                        record.Id, ex.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Whether an owner token (process id, process start time, instance) refers to
    /// a team that is still alive: in this process one not yet disposed, elsewhere
    /// a process that is still running and started when the token says.
    /// </summary>
    private bool OwnerAlive(string? owner)
    {
        // A record with no owner is treated as orphaned, so the next window to load adopts it.
        if (string.IsNullOrEmpty(owner))
            return false;
        if (owner == _instance)
            return true;

        var parts = owner.Split(':');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var pid) || !long.TryParse(parts[1], out var started))
            return false;

        // In this process, liveness is membership in LiveInstances; the OS process itself is
        // plainly running.
        if (pid == Environment.ProcessId)
            return LiveInstances.ContainsKey(owner);

        try
        {
            using var process = Process.GetProcessById(pid);
            // The pid must exist and also have the stamped start time; otherwise the pid belongs
            // to a later process and the original owner is dead.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == started;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException)
        {
            // A process that cannot be found or inspected counts as dead, so its agents are
            // adopted.
            return false;
        }
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    private static TaskCompletionSource NewSignal()
        => new(
            TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Blank or whitespace input comes back as null, which callers use with ?? to reject the input
    /// or fall back. Longer text is cut at max characters after trimming.
    /// </summary>
    private static string? Bound(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var trimmed = text.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    internal static string TitleFrom(string text)
    {
        var firstLine = text.Trim().Split('\n')[0].Trim();
        // 60 characters at most: 57 kept, trailing spaces removed, then "..." added. A
        // 100-character line becomes 57 characters + "...".
        return firstLine.Length <= 60 ? firstLine : firstLine[..57].TrimEnd() + "...";
    }

    // ---------- lifetime ----------

    /// <summary>
    /// Disposal releases this window's claim, stops the pump from starting further
    /// turns, and waits for the queued saves.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Removing the token first makes a second dispose a no-op, and from then on OwnerAlive
        // treats this team's records as orphaned.
        if (!LiveInstances.TryRemove(_instance, out _))
            return;

        // The pump's catch for this cancellation marks any agent still starting as Interrupted.
        _lifetime.Cancel();
        try
        {
            await FlushAsync().ConfigureAwait(false);
        }
        catch
        {
            // The store may already be gone; nothing can be written now anyway.
        }
    }

    /// <summary>
    /// Blocks on the async path; that path does not capture a context, because FlushAsync is
    /// awaited with ConfigureAwait(false).
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}

using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.Agents;

public sealed partial class AgentTeam
{
    /// <summary>
    /// Joins the team to the runtime's work admission: a running agent counts as work in flight,
    /// so a settings or checkout change waits for it, and no queued agent starts while a change
    /// holds the runtime.
    /// </summary>
    public AgentTeam(
        IAgentTeamStore store,
        Func<AgentTeamOptions> options,
        ILogger<AgentTeam>? logger,
        TimeProvider? time,
        IAgentDefinitionSource? definitions,
        RuntimeWorkAdmission? runtimeWork)
        : this(store, options, logger, time, definitions)
    {
        _runtimeWork = runtimeWork;
        if (runtimeWork is not null)
            // Run off the admission's own notification, which is raised under its lock.
            runtimeWork.ActivityChanged += () => _ = Task.Run(PumpAsync);
    }

    private readonly RuntimeWorkAdmission? _runtimeWork;

    /// <summary>Reservations held for this window's running agents, by agent id. Guarded by _gate.</summary>
    private readonly Dictionary<string, IDisposable> _work = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised for each agent whose result the parent conversation did not take: the hand-back was
    /// refused or failed and the result stays undelivered. Failures of a handler are logged.
    /// </summary>
    public event Func<AgentRecord, Task>? HandoffBlocked;

    /// <summary>
    /// Detaches the host as <see cref="DetachHost"/> does, then waits until the state changes it
    /// made are saved.
    /// </summary>
    public async Task DetachHostAsync(IAgentTeamHost host, bool interrupt = false, CancellationToken ct = default)
    {
        DetachHost(host, interrupt);
        await FlushAsync().WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a work reservation for an agent about to start. False while a change holds the
    /// runtime; the agent then stays queued until the change ends. Must be called with _gate held.
    /// </summary>
    private bool TryAdmitWorkUnlocked(string id)
    {
        if (_runtimeWork is null || _work.ContainsKey(id))
            return true;
        if (_runtimeWork.TryEnter() is not { } reservation)
            return false;
        _work[id] = reservation;
        return true;
    }

    /// <summary>
    /// Matches the reservations to this window's running agents: one is taken for a turn the host
    /// started itself, and released once its agent is no longer running (settled, interrupted or
    /// forgotten). Must be called with _gate held.
    /// </summary>
    private void SyncRuntimeWorkUnlocked()
    {
        if (_runtimeWork is null)
            return;
        foreach (var id in _work.Keys.ToList())
        {
            if (_records.TryGetValue(id, out var record) && record.State == AgentState.Running && record.Owner == _instance)
                continue;
            _work.Remove(id, out var reservation);
            reservation?.Dispose();
        }
        foreach (var record in _records.Values)
        {
            if (record.State == AgentState.Running && record.Owner == _instance)
                TryAdmitWorkUnlocked(record.Id);
        }
    }

    /// <summary>The record's hand-back after one more attempt ended in <paramref name="state"/>.</summary>
    private static AgentHandoff NextHandoff(AgentRecord record, AgentHandoffState state, string? reason) =>
        new(state, (record.Handoff?.Attempts ?? 0) + 1, reason);

    /// <summary>Records that the hand-back of <paramref name="delivered"/> reached the parent.</summary>
    private void MarkHandedBack(IReadOnlyList<AgentRecord> delivered)
    {
        lock (_gate)
        {
            foreach (var child in delivered)
            {
                if (_records.TryGetValue(child.Id, out var current))
                {
                    current = current with { Handoff = NextHandoff(current, AgentHandoffState.Delivered, null) };
                    _records[child.Id] = current;
                    SaveUnlocked(current);
                }
            }
        }

        Notify();
    }

    /// <summary>Hands each blocked agent to the <see cref="HandoffBlocked"/> subscribers, one at a time.</summary>
    private async Task RaiseHandoffBlockedAsync(IReadOnlyList<AgentRecord> blocked)
    {
        if (HandoffBlocked is not { } handlers)
            return;
        foreach (var child in blocked)
        {
            var record = Get(child.Id) ?? child;
            foreach (var handler in handlers.GetInvocationList().Cast<Func<AgentRecord, Task>>())
            {
                try
                {
                    await handler(record).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        "A blocked hand-back listener failed for {Agent} ({Error}).", record.Id, ex.GetType().Name);
                }
            }
        }
    }
}

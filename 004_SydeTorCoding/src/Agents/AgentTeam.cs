using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Agents;

/// <summary>
/// The agents a conversation has started, and the machinery that runs them.
///
/// An agent is a background conversation in the same shared store the host's
/// agent loop walks, so it can load a session, use a tool, read an attachment or
/// open a pane — anything a conversation can do — and its transcript is readable
/// the moment it is clicked: every turn it takes is logged like any other. It has
/// its own message history and its own prompt lane, and is told in its brief
/// whether it may start agents of its own.
///
/// The class owns nothing of how a turn is produced. The host attaches an
/// <see cref="IAgentTeamHost"/> when a workspace opens and detaches it when the
/// window closes; while nothing is attached, starting or messaging an agent says
/// "open a workspace" instead of failing less clearly deeper in.
///
/// Ownership. An agent belongs to the window that started it and runs only there: a
/// turn is not stateless — it begins from what the conversation knows, and what the
/// conversation knows is updated when a turn finishes, so two windows sharing a
/// store cannot both produce the transcript it needs. Ownership is stamped into the
/// shared record and adopted from windows that died; a live window keeps its agents.
///
/// Many agents may run at once (<see cref="AgentTeamOptions.MaxRunning"/>); extra
/// starts queue and the queue drains as agents finish.
/// </summary>
public sealed partial class AgentTeam : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Resolves the options on every read, so a settings change reaches limits such as MaxRunning
    /// and MaxWaitSeconds without rebuilding the team.
    /// </summary>
    public AgentTeam(
        IAgentTeamStore store,
        IOptionsMonitor<AgentTeamOptions> options,
        ILogger<AgentTeam>? logger = null,
        TimeProvider? time = null,
        IAgentDefinitionSource? definitions = null)
        : this(store, () => options.CurrentValue, logger, time, definitions)
    {
    }

    /// <summary>
    /// The store is shared by every window; each record carries an Owner token naming the team
    /// instance that may act on it.
    /// </summary>
    private readonly IAgentTeamStore _store;
    private readonly Func<AgentTeamOptions> _options;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private IAgentTeamHost? _host;

    /// <summary>
    /// Ordinal keys: agent ids are conversation ids and are compared exactly, never by culture or
    /// case.
    /// </summary>
    private readonly Dictionary<string, AgentRecord> _records = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _records, _host, _signal, _settled and _saves. Nothing awaits while holding it; host
    /// calls, store writes and listeners all run after it is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serialises the first load, so concurrent callers of InitializeAsync read the store once.
    /// </summary>
    private readonly SemaphoreSlim _init = new(1, 1);
    /// <summary>
    /// Cancelled on disposal; the pump passes its token to StartTurnAsync, so a window that is
    /// going away starts no further turns.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// A one-shot signal that Notify completes and replaces; waiters take the current one under the
    /// lock and then await it, so a change made after they looked still wakes them.
    /// </summary>
    private TaskCompletionSource _signal = NewSignal();
    /// <summary>
    /// The tail of a chain of store writes. Every save and delete is appended here, so writes reach
    /// the store in the order the records changed.
    /// </summary>
    private Task _saves = Task.CompletedTask;
    private bool _loaded;

    // Every team in this process that has not been disposed; identifies this
    // process's instances when reasoning about ownership.
    private static readonly ConcurrentDictionary<string, byte> LiveInstances = new(StringComparer.Ordinal);
    /// <summary>
    /// Format "pid:startTicks:guid". The process start time tells a reused pid apart from the
    /// original process, and the guid tells apart two teams in one process.
    /// </summary>
    private readonly string _instance;

    // Agents that settled since the last notification; handed to AgentSettled
    // subscribers by the next Notify.
    private readonly List<AgentRecord> _settled = new();

    /// <summary>
    /// The constructor that does the work; the IOptionsMonitor overload forwards here with a
    /// delegate that reads CurrentValue.
    /// </summary>
    public AgentTeam(
        IAgentTeamStore store,
        Func<AgentTeamOptions> options,
        ILogger<AgentTeam>? logger = null,
        TimeProvider? time = null,
        IAgentDefinitionSource? definitions = null)
    {
        _store = store;
        _options = options;
        Definitions = definitions;
        // Without a logger, failures in saves and listeners are dropped quietly instead of
        // throwing.
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        _time = time ?? TimeProvider.System;

        // Process is disposable; it is only needed to read the start time for the owner token.
        using var process = Process.GetCurrentProcess();
        _instance = $"{Environment.ProcessId}:{process.StartTime.ToUniversalTime().Ticks}:{Guid.NewGuid():N}";
        // Registered for as long as the team lives, so OwnerAlive in this process can tell a
        // disposed team's leftover records from a live one's.
        LiveInstances[_instance] = 0;
    }

    // ---------- state ----------

    public AgentTeamOptions Options => _options();

    /// <summary>
    /// Where the definitions an agent spawns come from. Set by the host while a
    /// workspace is open — a workspace's <c>agents/*.md</c> layer over the user's
    /// <c>~/.lanverel-code/agents</c>, with the standard roles underneath — and
    /// absent otherwise, in which case no named role can be used.
    ///
    /// Settable because spawning is the one thing both readers want: the UI needs
    /// it to list the roles that can be chosen, and the agents window it opens
    /// needs it to start them. Exposing a second path from the host to do so would
    /// put two places in charge of one store decision.
    /// </summary>
    public IAgentDefinitionSource? Definitions { get; set; }

    /// <summary>Raised when the set of agents or the queue changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised for each agent that has just settled into a terminal state, after the
    /// Changed event. The structured tool adapter uses this to launch a
    /// continuation turn on its own turn queue; the
    /// manager never depends on the adapter type.
    ///
    /// If a handler throws or its task faults, the failure is logged and the other
    /// handlers still run; the persisted state change that has already been
    /// completed is not rolled back.
    /// </summary>
    public event Func<AgentRecord, Task>? AgentSettled;

    /// <summary>
    /// Captures a state transition into a terminal state from the pre-mutation
    /// snapshot. Any call that transitions an agent that is currently live
    /// (Queued, Running) into a terminal state (Idle, Failed, Cancelled,
    /// Interrupted) must call this with the previous record, using that snapshot
    /// captured before the record was replaced.
    /// </summary>
    private void MarkSettledUnlocked(AgentRecord previous, AgentRecord current)
    {
        // Only a live-to-terminal transition is queued, so a record that is rewritten while
        // already terminal does not fire AgentSettled twice.
        if (!previous.IsTerminal && current.IsTerminal)
            _settled.Add(current);
    }

    /// <summary>
    /// Attaches the workspace's execution of agent turns. Called by the host, not
    /// by the team: the team is shared by every window, and only a window that
    /// owns an agent may run its turn.
    /// </summary>
    public void AttachHost(IAgentTeamHost host)
    {
        lock (_gate)
        {
            // Replaces any host that was attached before; DetachHost then ignores the older host,
            // because it compares by reference.
            _host = host;
        }
    }

    /// <summary>
    /// Detaches the host. When <paramref name="interruptRunning"/> is set, work
    /// that this window still owns is stopped too — that is what closing a
    /// workspace asks for; ending the application is a separate decision made by
    /// the host, which is why this is not on the path of disposing the team.
    /// </summary>
    public void DetachHost(IAgentTeamHost host, bool interruptRunning = false)
    {
        // Notify runs outside the lock, so the decision to raise it is carried out of the lock in
        // this flag.
        var changed = false;
        lock (_gate)
        {
            // A stale host detaching after a newer one has attached must not clear the newer one.
            if (!ReferenceEquals(_host, host))
                return;
            _host = null;
            if (!interruptRunning)
                return;
            // Only this window's live agents are interrupted; records owned by other windows
            // describe their work, not ours. ToList copies the matches because the loop writes
            // back into _records.
            foreach (var record in _records.Values
                         .Where(r => r.Owner == _instance && r.State is AgentState.Queued or AgentState.Running)
                         .ToList())
            {
                // Interrupted rather than Cancelled: the Error text invites a message, and
                // SendAsync requeues any record that is not Running.
                var updated = record with
                {
                    State = AgentState.Interrupted,
                    Activity = null,
                    Pending = Array.Empty<string>(),
                    FinishedUtc = Now,
                    UpdatedUtc = Now,
                    ResultDelivered = false,
                    Error = "Stopped when the workspace closed. Send it a message to continue.",
                };
                _records[record.Id] = updated;
                SaveUnlocked(updated);
                // Called with the record as it was before the write, because only that copy still
                // shows the live state.
                MarkSettledUnlocked(record, updated);
                changed = true;
            }
        }

        if (changed)
            Notify();
    }

    /// <summary>Whether a workspace is currently attached.</summary>
    public bool HasHost
    {
        get { lock (_gate) return _host is not null; }
    }

    /// <summary>
    /// Whether the given host is the one attached now. Nothing may finalise the
    /// conversation that called into the team once this stops being true: by then
    /// the window that owns that conversation — and may well still be running its
    /// turn — has been closed or replaced, and finalisation belongs to it.
    /// </summary>
    public bool IsAttached(IAgentTeamHost host)
    {
        lock (_gate) return ReferenceEquals(_host, host);
    }
}

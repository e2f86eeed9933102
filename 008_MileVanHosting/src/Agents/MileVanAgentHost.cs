using SydeTor.Abstractions.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Permissions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace MileVan.Hosting.Agents;

/// <summary>
/// The host that plugs MileVan's workspace sessions and conversation runners into the
/// platform's agent substrate. It adapts a conversation to a worker — creating one,
/// dispatching a turn on it, reading whether it is running or awaiting permission, and
/// cancelling it — and it watches each runner so the team hears about a worker's activity as
/// it works.
/// </summary>
public sealed partial class MileVanAgentHost : IAgentTeamHost
{
    private readonly AgentTeam _team;
    private readonly WorkspaceSessionCatalog _sessions;
    private readonly AppPreferencesStore _preferences;
    private readonly IConversationRunnerSource _runners;
    private readonly IOptions<CodingOptions> _coding;
    private readonly MileVanDataPaths _paths;
    private readonly DecisionSessionCoordinator? _decisions;
    private readonly ILogger<MileVanAgentHost>? _logger;

    // Which runners this host is watching, and the subscriptions it holds on each — the
    // handlers for `Changed`/`TurnFinished` are instance methods that may capture per-runner
    // tracking state, so the host keeps a handle for each runner to unsubscribe on retire.
    private readonly ConcurrentDictionary<ConversationRunner, RunnerObservation> _observed =
        new(ReferenceEqualityComparer.Instance);

    // Conversations with a turn in the foreground on a path the host did not create — a
    // path that supplies its own stream rather than wiring this host's observer, so the
    // runner's own event never reports the turn. `BeginExternalTurn` counts a conversation in
    // here for exactly as long as that turn runs; `IsBusy` and `DeliverAsync` read it, and an
    // overlapping turn on the same conversation holds an independent pin, so one turn's
    // finishing cannot make the host decide the conversation is free while another still runs.
    private readonly ConcurrentDictionary<string, int> _external = new(StringComparer.Ordinal);

    // Increases with every runtime observation so readers can tell which one is newest.
    private long _observationSequence;

    public MileVanAgentHost(
        AgentTeam team,
        WorkspaceSessionCatalog sessions,
        AppPreferencesStore preferences,
        IConversationRunnerSource runners,
        IOptions<CodingOptions> coding,
        MileVanDataPaths paths,
        DecisionSessionCoordinator? decisions = null,
        ILogger<MileVanAgentHost>? logger = null)
    {
        _team = team;
        _sessions = sessions;
        _preferences = preferences;
        _runners = runners;
        _coding = coding;
        _paths = paths;
        _decisions = decisions;
        _logger = logger;
    }

    /// <summary>The team this host serves.</summary>
    public AgentTeam Team => _team;

    /// <summary>
    /// Begins watching a runner so the team hears about a worker's activity as it works. Returns
    /// silently when the runner is already watched.
    /// </summary>
    public void Observe(ConversationRunner runner)
    {
        var observation = new RunnerObservation(this, runner);
        // The observation is built before the add and dropped if another call won, so handlers are
        // attached exactly once per runner.
        if (!_observed.TryAdd(runner, observation))
        {
            return;
        }

        runner.Changed += observation.OnChanged;
        runner.TurnFinished += observation.OnFinished;
        // Reports the present state at once instead of waiting for the runner's next event.
        observation.OnChanged();
    }

    /// <summary>Stops watching a runner and unsubscribes from it.</summary>
    public void Forget(ConversationRunner runner)
    {
        // Removing first lets a later Observe watch the runner again with a fresh observation.
        if (!_observed.TryRemove(runner, out var observation))
        {
            return;
        }

        runner.Changed -= observation.OnChanged;
        runner.TurnFinished -= observation.OnFinished;
    }

    /// <summary>
    /// Counts one turn in the foreground on a conversation that this host's runner does not
    /// observe, until the returned handle is disposed — counted rather than flagged, because
    /// overlapping turns on the same conversation are legal here and a boolean lets whichever
    /// finishes first declare the conversation free while another still runs.
    /// </summary>
    public IDisposable BeginExternalTurn(string conversationId)
    {
        // The first turn inserts 1; each overlapping turn adds one more.
        _external.AddOrUpdate(conversationId, 1, (_, n) => n + 1);
        return new ExternalTurn(this, conversationId);
    }

    public async Task<string> CreateConversationAsync(string parentConversationId, string title, string? lane, string? model, CancellationToken ct)
        => (await CreateAgentConversationAsync(
            new AgentConversationRequest(parentConversationId, title, lane, model), ct).ConfigureAwait(false)).Id;

    public async Task<bool> StartTurnAsync(string conversationId, string? message, string? lane, string? model,
        CancellationToken ct)
    {
        var runner = await _runners.GetRunnerAsync(conversationId, ct).ConfigureAwait(false);
        if (runner == null)
        {
            return false;
        }

        // Watching before dispatch lets this turn's Changed and TurnFinished reach the team;
        // repeated calls are ignored.
        Observe(runner);

        var metadata = await _sessions.GetAsync(conversationId, ct).ConfigureAwait(false);

        // A selection the user made, or one fixed by its origin, wins over the lane and model
        // the turn names.
        var selection = metadata?.Selection;
        // Unpinned example: the turn names no lane and no model, and the session has lane "x" with
        // a model choice for "x"; the turn runs on "x" with that choice. When pinned, the
        // selection's model is used even if null, and its route falls back to the session's lane.
        var pinned = selection is not null
                     && (selection.UserSelected
                         || selection.Origin == SydeTor.Abstractions.LlmRouting.Decisions.ModelSelectionOrigin.Domicile);
        var selectedLane = pinned
            ? metadata!.Selection!.Route ?? metadata.LaneName
            : lane ?? metadata?.LaneName;
        var selectedModel = pinned
            ? metadata!.Selection!.Model
            : model ?? (selectedLane is null ? null : metadata?.ModelChoices.GetValueOrDefault(selectedLane));

        var preferences = _preferences.Current;
        var permissions = MileVanPermissions.ForSession(preferences.Mode, metadata);
        // A message TrySend does not take is queued on the runner instead.
        if (runner.TrySend(message, selectedLane, permissions, preferences.HandOffOnRefusal, selectedModel,
                true, null, AgentOrigin(conversationId)))
        {
            return true;
        }

        return await runner.AddQueuedPromptAsync(message, selectedLane, permissions, preferences.HandOffOnRefusal,
                selectedModel, null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The origin one turn on an existing agent runs under: the agent's allowed tools carried in
    /// the origin's metadata, or no origin when the agent has no tool list of its own.
    /// </summary>
    private TurnOrigin? AgentOrigin(string conversationId)
    {
        var record = _team.Get(conversationId);
        // An agent with an empty tool list runs under no origin, the same as an unknown
        // conversation.
        if (record is null || record.AllowedTools.Count == 0)
        {
            return null;
        }
        return new TurnOrigin("milevan-app", false,
            CodingAgentTools.Metadata(null, record.AllowedTools));
    }

    public void Cancel(string conversationId)
    {
        var runner = _runners.TryGetRunner(conversationId);
        if (runner == null)
        {
            return;
        }

        runner.Cancel();

        // Drop what was queued behind the cancelled turn so it does not dispatch afterwards.
        System.Threading.Tasks.Task.Run(async () =>
        {
            foreach (var queued in runner.QueuedMessages)
            {
                await runner.RemoveQueuedAsync(queued.Id).ConfigureAwait(false);
            }
        });
    }

    public bool IsBusy(string conversationId)
    {
        // An external turn counts as busy even when no runner exists for the conversation.
        if (_external.ContainsKey(conversationId))
        {
            return true;
        }

        var runner = _runners.TryGetRunner(conversationId);
        // && binds tighter than ||: queued messages make the conversation busy only while the
        // queue is not paused.
        return runner != null && (runner.IsRunning || runner.QueuedMessages.Count > 0 && !runner.QueuePaused);
    }

    public bool IsRunningTurn(string conversationId)
    {
        if (_external.ContainsKey(conversationId))
        {
            return true;
        }

        var runner = _runners.TryGetRunner(conversationId);
        return runner?.IsRunning == true;
    }

    /// <summary>
    /// Whether a report can be sent to a worker now. A conversation whose runner can take a
    /// report is <c>Ready</c>; one driven from outside the runner the host watches is
    /// <c>Busy</c>, because its own runner would never report the turn finishing; anything
    /// else is <c>Offline</c>.
    /// </summary>
    public AgentReportReadiness ReportReadiness(string conversationId)
    {
        if (_external.ContainsKey(conversationId))
        {
            return AgentReportReadiness.Busy;
        }

        var runner = _runners.TryGetRunner(conversationId);
        // A runner that cannot take a report is Offline, the same as no runner.
        return runner?.CanAcceptAgentReport == true
            ? AgentReportReadiness.Ready
            : AgentReportReadiness.Offline;
    }

    public AgentRuntimeObservation ObserveRuntime(string conversationId)
    {
        var runner = _runners.TryGetRunner(conversationId);
        var external = _external.ContainsKey(conversationId);
        var entries = runner?.Entries ?? [];
        var pendingApprovals = entries.OfType<PermissionEntry>().Count(e => e.IsPending);
        var pendingQuestions = entries.OfType<QuestionEntry>().Count(e => e.IsPending);
        var at = DateTime.UtcNow;
        // Only runners this host watches have a last-activity time; others get DateTime.MinValue.
        var lastActivity = runner is not null && _observed.TryGetValue(runner, out var observation)
            ? observation.LastActivityUtc
            : DateTime.MinValue;
        // Interlocked.Increment gives each observation a unique, increasing number across threads.
        return new AgentRuntimeObservation(Interlocked.Increment(ref _observationSequence),
            at,
            runner is not null || external ? AgentPresence.Live : AgentPresence.Absent,
            runner is not null
                ? runner.IsRunning ? AgentActivity.Running : AgentActivity.Idle
                : AgentActivity.Unknown,
            runner is not null || external ? AgentResumability.Resumable : AgentResumability.Unknown,
            pendingApprovals + pendingQuestions,
            pendingApprovals > 0
                ? "Waiting for your approval"
                : pendingQuestions > 0 ? "Waiting for your answer" : null,
            "runner",
            runner?.IsRunning == true ? lastActivity : at)
        {
            ModelRoutes = runner?.ObservedModelRoutes ?? []
        };
    }

    /// <summary>
    /// Sends a report to a worker's own runner under the worker's lane, model and permissions.
    /// A conversation with a turn driven from outside the watched runner, or with no runner,
    /// receives nothing.
    /// </summary>
    public async Task<bool> DeliverAsync(string conversationId, string message, CancellationToken ct)
    {
        // Mirrors ReportReadiness returning Busy, so a report is never sent alongside an external
        // turn.
        if (_external.ContainsKey(conversationId))
        {
            return false;
        }

        var runner = _runners.TryGetRunner(conversationId);
        if (runner == null)
        {
            return false;
        }

        Observe(runner);

        var metadata = await _sessions.GetAsync(conversationId, ct).ConfigureAwait(false);
        var preferences = _preferences.Current;
        var lane = metadata?.LaneName;
        // Delivery uses the session's lane and model only; a pinned selection is not consulted
        // here.
        var model = lane is null ? null : metadata?.ModelChoices.GetValueOrDefault(lane);
        return await runner.SendAgentReportAsync(message, lane,
                MileVanPermissions.ForSession(preferences.Mode, metadata),
                preferences.HandOffOnRefusal, model, AgentOrigin(conversationId), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Describes what a runner is doing right now, most recent first: the newest entry in its
    /// transcript that says something about the present. `null` means the runner is not
    /// running a turn.
    /// </summary>
    internal static string? DescribeActivity(ConversationRunner runner)
    {
        var entries = runner.Entries;
        // Walks newest first, and the first entry that matches decides; other entry types are
        // skipped.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            switch (entries[i])
            {
                case PermissionEntry permission when permission.IsPending:
                    return "Waiting for your approval";
                case ToolCallEntry { State: ToolCallState.Requested } tool:
                    return Label(tool.ToolName);
                case AssistantEntry { IsStreaming: true }:
                    return "Writing";
                // Anything else said in the transcript is a turn in progress with nothing pending.
                case ToolCallEntry or AssistantEntry or UserEntry:
                    if (!runner.IsRunning) return null;
                    return "Thinking";
            }
        }

        return runner.IsRunning ? "Working" : null;
    }

    /// <summary>
    /// Prefix checks ignore case and are tried first; the exact names are case-sensitive, hence
    /// both "grep" and "Grep".
    /// </summary>
    private static string Label(string tool) => tool switch
    {
        _ when tool.StartsWith("browser", StringComparison.OrdinalIgnoreCase) => "Using Chrome",
        _ when tool.StartsWith("computer", StringComparison.OrdinalIgnoreCase) || tool.StartsWith("desktop", StringComparison.OrdinalIgnoreCase) => "Using the desktop",
        _ when tool.StartsWith("agents", StringComparison.OrdinalIgnoreCase) => "Working with its agents",
        _ when tool.StartsWith("apps", StringComparison.OrdinalIgnoreCase) => "Using a connected app",
        // Command, edit and read tools under both this product's and the platform's names.
        "shell.exec" or "PowerShell" or "Bash" or "shell" => "Running a command",
        "Edit" or "Write" or "fs.write_file" or "edit_file" or "code.edit" => "Editing files",
        "grep" or "glob" or "Grep" or "Glob" or "Read" or "fs.read_file" => "Reading code",
        _ => AgentActivityText.Describe(tool, true, null)
    };

    /// <summary>
    /// Settles the host's record of a worker's turn without letting a write failure escape
    /// into the runner's event. A turn that fails to report is recorded as failed rather
    /// than lost.
    /// </summary>
    internal async Task ReportTurnFinishedAsync(string conversationId, AgentTurnOutcome outcome)
    {
        try
        {
            await _team.ReportTurnFinishedAsync(conversationId, outcome).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger?.LogWarning(error,
                "Recording agent {Agent}'s finished turn failed; reporting it as failed.", conversationId);

            try
            {
                // `with` keeps the final text and tool calls but marks the turn failed, so the
                // team record can still settle.
                await _team.ReportTurnFinishedAsync(conversationId, outcome with
                {
                    Completed = false,
                    Cancelled = false,
                    MoreQueued = false,
                    Error = "The agent's turn ended, but its result could not be saved."
                })
                    .ConfigureAwait(false);
            }
            catch (Exception second)
            {
                // Only logged: this runs off the runner's event and must not throw.
                _logger?.LogError(second,
                    "Could not record agent {Agent}'s finished turn; its team record may not settle.", conversationId);
            }
        }
    }

    private sealed class ExternalTurn(MileVanAgentHost host, string conversationId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose releases its pin; a repeated Dispose must not decrement a
            // count that another turn still holds.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Compare-and-swap loop: retry until the decrement lands on the value read. A count of
            // 1 removes the key so ContainsKey turns false; two overlapping turns go 2, then 1,
            // then absent. A missing key ends the loop.
            while (host._external.TryGetValue(conversationId, out var count))
            {
                // The KeyValuePair overload of TryRemove removes the entry only while its count
                // still equals the value just read, so a BeginExternalTurn that raised it from 1
                // to 2 in between is not wiped out.
                var updated = count <= 1
                    ? host._external.TryRemove(new KeyValuePair<string, int>(conversationId, count))
                    : host._external.TryUpdate(conversationId, count - 1, count);
                if (updated)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// What one runner is doing right now: whether it was last seen running and when it last
    /// changed. Each change reports a starting turn, the current activity and the runtime
    /// observation to the team; a finished turn is reported off the runner's event.
    /// </summary>
    private sealed class RunnerObservation
    {
        private readonly MileVanAgentHost _host;
        private readonly ConversationRunner _runner;
        private int _wasRunning;
        private long _lastActivityTicks;

        public RunnerObservation(MileVanAgentHost host, ConversationRunner runner)
        {
            _host = host;
            _runner = runner;
            // -1 means not yet seen, so the first OnChanged always counts as a change and reports
            // a start if the runner is already running.
            _wasRunning = -1;
        }

        public DateTime LastActivityUtc
            => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

        public void OnChanged()
        {
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
            var nowRunning = _runner.IsRunning ? 1 : 0;
            // Exchange returns the previous state, so a start is reported once per transition into
            // running, even when Changed events race on several threads.
            if (Interlocked.Exchange(ref _wasRunning, nowRunning) != nowRunning && nowRunning == 1)
            {
                _host.Team.ReportTurnStarted(_runner.ConversationId);
            }
            // Activity is reported only while running; the runtime observation goes to every
            // agent, idle or not.
            if (nowRunning == 1 && _host.Team.IsAgent(_runner.ConversationId))
            {
                _host.Team.ReportActivity(_runner.ConversationId,
                    DescribeActivity(_runner), _runner.CompletedToolCalls);
            }
            if (_host.Team.IsAgent(_runner.ConversationId))
            {
                _host.Team.ReportRuntime(_runner.ConversationId, _host.ObserveRuntime(_runner.ConversationId));
            }
        }

        public void OnFinished(TurnResult result)
        {
            // Resetting to 0 here lets the next turn's first running change report a new start,
            // even if no idle Changed arrived between turns.
            Interlocked.Exchange(ref _wasRunning, 0);
            // A cancelled or failed turn never reports more queued work, and a paused queue does
            // not count.
            var moreQueued = !result.Cancelled && result.Error is null
                && _runner.QueuedMessages.Count > 0 && !_runner.QueuePaused;
            var outcome = new AgentTurnOutcome(result.Completed, result.Cancelled, result.Error,
                result.FinalText, result.ToolCalls, moreQueued);
            // Reported off the runner's event so a slow save does not hold it up.
            System.Threading.Tasks.Task.Run(() => _host.ReportTurnFinishedAsync(_runner.ConversationId, outcome));
        }
    }
}

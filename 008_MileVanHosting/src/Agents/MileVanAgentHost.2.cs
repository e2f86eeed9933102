/*
 * Connects the agent team to the conversation runners: it creates child agent conversations under
 * a parent session, starts or delivers turns, cancels them and answers whether a conversation is
 * busy. Runners it touches are observed through their Changed and TurnFinished events, and a
 * per-runner observation turns those into ReportTurnStarted, ReportActivity and
 * ReportTurnFinishedAsync calls on the team. Turns run outside any runner are counted per
 * conversation id; while any handle from BeginExternalTurn is undisposed, the conversation counts
 * as busy and DeliverAsync refuses messages.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Permissions;

namespace MileVan.Hosting.Agents;

public sealed class MileVanAgentHost : IAgentTeamHost
{
    private AgentTeam team;
    private WorkspaceSessionCatalog sessions;
    private AppPreferencesStore preferences;
    private IConversationRunnerSource runners;
    private IOptions<CodingOptions> coding;
    private MileVanDataPaths paths;
    /// <summary>
    /// Keyed by reference identity so one runner instance gets exactly one observation regardless
    /// of how the runner defines equality.
    /// </summary>
    private readonly ConcurrentDictionary<ConversationRunner, RunnerObservation> _observed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Number of open external turns per conversation id; a key is present only while its count is
    /// at least one.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _external = new(StringComparer.Ordinal);

    public MileVanAgentHost(AgentTeam team, WorkspaceSessionCatalog sessions,
        AppPreferencesStore preferences, IConversationRunnerSource runners, IOptions<CodingOptions> coding,
        MileVanDataPaths paths)
    {
        this.team = team;
        this.sessions = sessions;
        this.preferences = preferences;
        this.runners = runners;
        this.coding = coding;
        this.paths = paths;
    }

    public AgentTeam Team => team;

    public void Observe(ConversationRunner runner)
    {
        RunnerObservation observation = new RunnerObservation(this, runner);
        // TryAdd makes Observe repeatable: a second call for the same runner drops the new
        // observation before subscribing, so handlers are never attached twice.
        if (!_observed.TryAdd(runner, observation))
        {
            return;
        }

        runner.Changed += observation.OnChanged;
        runner.TurnFinished += observation.OnFinished;
        // Runs the handler once right away so a runner that is already running when first observed
        // still reports its turn start.
        observation.OnChanged();
    }

    public void Forget(ConversationRunner runner)
    {
        if (!_observed.TryRemove(runner, out RunnerObservation? observation))
        {
            return;
        }

        runner.Changed -= observation.OnChanged;
        runner.TurnFinished -= observation.OnFinished;
    }

    public IDisposable BeginExternalTurn(string conversationId)
    {
        // Nested handles stack: two calls give a count of 2, the first Dispose lowers it to 1 and
        // the second removes the key.
        _external.AddOrUpdate(conversationId, 1, (_, n) => n + 1);
        return new ExternalTurn(this, conversationId);
    }

    public async Task<string> CreateConversationAsync(string parentConversationId, string title,
        string? lane, string? model, CancellationToken ct)
    {
        AgentConversation created = await CreateAgentConversationAsync(
            new AgentConversationRequest(parentConversationId, title, lane, model, null), ct).ConfigureAwait(false);
        return created.Id;
    }

    public async Task<AgentConversation> CreateAgentConversationAsync(
        AgentConversationRequest request, CancellationToken ct)
    {
        WorkspaceSessionInfo? parent = await sessions.GetAsync(request.ParentConversationId, ct).ConfigureAwait(false);
        if (parent == null)
        {
            throw new AgentTeamException(AgentTeamError.ConversationNotFound, "The parent conversation does not exist.");
        }

        // A blank requested lane falls back to the parent's lane; the value is normalised before
        // it is validated.
        string lane = CodingRoles.NormaliseLane(string.IsNullOrWhiteSpace(request.Lane) ? parent.LaneName : request.Lane);
        if (!MileVanLanes.Valid(lane))
        {
            throw new AgentTeamException(AgentTeamError.LaneNotFound, $"I don't know a \"{lane}\" lane.");
        }

        // A blank requested model falls back to the parent's choice for the resolved lane, which
        // can be null.
        string? model = string.IsNullOrWhiteSpace(request.Model)
            ? parent.ModelChoices.GetValueOrDefault(lane)
            : request.Model.Trim();
        // The title gets a local-time suffix, and the parent's model choices are copied into a new
        // dictionary for the child.
        WorkspaceSessionInfo child = await sessions.CreateAsync(
            (string.IsNullOrWhiteSpace(request.Title) ? "Agent" : request.Title.Trim()) + " · " + DateTime.Now.ToString("MMM d, h:mm tt"),
            parent.ProjectPath, lane, new Dictionary<string, string>(parent.ModelChoices),
            request.WorkingDirectory, request.ReasoningEffort, ct).ConfigureAwait(false);
        AgentWorktree? worktree = null;

        // Any failure from here deletes the child session and removes the worktree if one was
        // made, then rethrows; cleanup uses CancellationToken.None so a cancelled request still
        // cleans up.
        try
        {
            if (request.Isolation == AgentIsolation.Worktree)
            {
                worktree = await AgentWorktree.CreateAsync(
                    parent.ProjectPath, child.Id, request.BaseRef, ct).ConfigureAwait(false);
                // The session is switched to the worktree before the team creates the agent on it.
                child = await sessions.AdoptWorktreeAsync(child.Id, worktree, ct).ConfigureAwait(false);
            }

            AgentConversation conversation = await Team.CreateAsync(
                request with { Lane = lane, Model = model }, child, ct).ConfigureAwait(false);
            // Stores the agent's allowed tools in the child session's coding settings.
            await sessions.SetCodingSettingsAsync(child.Id, null, null, null,
                conversation.AllowedTools, ct).ConfigureAwait(false);

            AgentWorktreeCleanup cleanup = await Team.PrepareWorktreeSetupAsync(
                conversation.Id, ct).ConfigureAwait(false);
            // Only an explicit false aborts; the catch below then deletes the child session and
            // worktree.
            if (cleanup.RemovedCleanly == false)
            {
                throw new AgentTeamException(AgentTeamError.InvalidAgent,
                    "The isolated workspace contains setup edits from a previous agent, and those edits cannot "
                    + "be removed safely. Start a fresh worktree agent.");
            }

            // Re-reads the agent after setup, falling back to the record returned at creation if
            // the lookup yields null.
            return await Team.GetAsync(conversation.Id, ct).ConfigureAwait(false) ?? conversation;
        }
        catch
        {
            await sessions.DeleteAsync(child.Id, CancellationToken.None).ConfigureAwait(false);
            if (worktree != null)
            {
                await worktree.TryRemoveAsync(CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    public async Task<bool> StartTurnAsync(string conversationId, string message, string? lane, string? model,
        CancellationToken ct)
    {
        // GetRunnerAsync creates and loads the runner if needed, unlike the TryGetRunner calls
        // elsewhere.
        ConversationRunner? runner = await runners.GetRunnerAsync(conversationId, ct).ConfigureAwait(false);
        if (runner == null)
        {
            return false;
        }

        Observe(runner);
        WorkspaceSessionInfo? info = await sessions.GetAsync(conversationId, ct).ConfigureAwait(false);
        // Explicit lane and model override the session's; the model is looked up for whichever
        // lane was chosen.
        string? chosenLane = lane ?? info?.LaneName;
        string? chosenModel = model ?? (chosenLane == null ? null : info?.ModelChoices.GetValueOrDefault(chosenLane));
        AppPreferences prefs = preferences.Current;
        CodingPermissionMode mode = MileVanPermissions.ForSession(prefs.Mode, info!);
        // An immediate send is tried first; when TrySend returns false the message is handed to
        // the runner's queue and EnqueueAsync's result is returned.
        if (runner.TrySend(
            message, chosenLane, mode,
            prefs.HandOffOnRefusal, chosenModel, true, null, AgentOrigin(conversationId)))
        {
            return true;
        }

        return await runner.EnqueueAsync(
            message, chosenLane, mode, prefs.HandOffOnRefusal, chosenModel, null).ConfigureAwait(false);
    }

    private TurnOrigin? AgentOrigin(string conversationId)
    {
        // Only conversations with a team record that lists at least one allowed tool get an origin
        // carrying those tools; all others get null.
        AgentRecord? record = team.Get(conversationId);
        return record == null || record.AllowedTools.Count == 0
            ? null
            : new TurnOrigin("milevan-app", false,
                CodingAgentTools.Metadata(null, record.AllowedTools));
    }

    public void Cancel(string conversationId)
    {
        ConversationRunner? runner = runners.TryGetRunner(conversationId);
        if (runner == null)
        {
            return;
        }
        // After cancelling the current turn, each queued message is removed on a background task
        // so the next queued turn does not start in its place.
        runner.Cancel();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            foreach (ConversationRunner.QueuedTurn item in runner.QueuedMessages)
            {
                await runner.RemoveQueuedAsync(item.Id).ConfigureAwait(false);
            }
        });
    }

    public bool IsBusy(string conversationId)
    {
        // An open external turn makes the conversation busy whether or not a runner is loaded.
        if (_external.ContainsKey(conversationId))
        {
            return true;
        }
        ConversationRunner? runner = runners.TryGetRunner(conversationId);
        // Queued messages count as busy only while the queue is not paused.
        return runner != null && (runner.IsRunning || (runner.QueuedMessages.Count > 0 && !runner.QueuePaused));
    }

    /// <summary>
    /// Unlike IsBusy, queued messages do not count here; only an external turn or a running runner
    /// does.
    /// </summary>
    public bool IsRunningTurn(string conversationId)
        => _external.ContainsKey(conversationId) || runners.TryGetRunner(conversationId)?.IsRunning == true;

    public async Task<bool> DeliverAsync(string conversationId, string message, CancellationToken ct)
    {
        // DeliverAsync never loads a runner and never queues: it sends only to an already loaded
        // runner and returns false while an external turn is open or when TrySend declines.
        if (_external.ContainsKey(conversationId))
        {
            return false;
        }
        ConversationRunner? runner = runners.TryGetRunner(conversationId);
        if (runner == null)
        {
            return false;
        }
        Observe(runner);
        WorkspaceSessionInfo? info = await sessions.GetAsync(conversationId, ct).ConfigureAwait(false);
        AppPreferences prefs = preferences.Current;
        string? lane = info?.LaneName;
        string? model = lane == null ? null : info?.ModelChoices.GetValueOrDefault(lane);
        return runner.TrySend(
            message, lane,
            MileVanPermissions.ForSession(prefs.Mode, info!),
            prefs.HandOffOnRefusal, model, true, null, AgentOrigin(conversationId));
    }

    /// <summary>
    /// Scans the transcript from the newest entry. For example, a newest running tool call named
    /// "Bash" gives "Running a command". A permission entry that is no longer pending is skipped so
    /// the entry before it decides; a finished tool call, a non-streaming assistant entry or a user
    /// entry ends the scan with "Thinking" while running, otherwise null. Other entry types are
    /// skipped, and if nothing decides, "Working" is returned while running.
    /// </summary>
    internal static string? DescribeActivity(ConversationRunner runner)
    {
        IReadOnlyList<TranscriptEntry> entries = runner.Entries;
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            switch (entries[i])
            {
                case PermissionEntry p:
                    if (p.IsPending)
                    {
                        return "Waiting for your approval";
                    }
                    continue;
                case ToolCallEntry t when t.State == ToolCallState.Running:
                    return Label(t.ToolName);
                case AssistantEntry a when a.IsStreaming:
                    return "Writing";
                case ToolCallEntry:
                case AssistantEntry:
                case UserEntry:
                    return runner.IsRunning ? "Thinking" : null;
            }
        }
        return runner.IsRunning ? "Working" : null;
    }

    /// <summary>
    /// Exact names match case-sensitively, prefixes case-insensitively; anything else goes to the
    /// shared describer.
    /// </summary>
    private static string Label(string tool) => tool switch
    {
        "grep" or "glob" or "Grep" or "Glob" or "Read" or "fs.read_file" => "Reading code",
        "shell.exec" or "PowerShell" or "Bash" or "shell" => "Running a command",
        "Edit" or "Write" or "fs.write_file" or "edit_file" or "code.edit" => "Editing files",
        _ when tool.StartsWith("browser", StringComparison.OrdinalIgnoreCase) => "Using Chrome",
        _ when tool.StartsWith("computer", StringComparison.OrdinalIgnoreCase) => "Using the desktop",
        _ when tool.StartsWith("agents", StringComparison.OrdinalIgnoreCase) => "Working with its agents",
        _ when tool.StartsWith("apps", StringComparison.OrdinalIgnoreCase) => "Using a connected app",
        _ => SydeTor.Abstractions.Agents.AgentActivityText.Describe(tool, true, null)
    };

    private sealed class ExternalTurn : IDisposable
    {
        private MileVanAgentHost host;
        private string conversationId;
        private int _disposed;
        public ExternalTurn(MileVanAgentHost host, string conversationId)
        {
            this.host = host;
            this.conversationId = conversationId;
        }

        public void Dispose()
        {
            // The exchange makes Dispose act once, so disposing a handle twice cannot decrement
            // the count twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            bool exchanged;
            // Compare-and-swap loop: at a count of 1 or less the key is removed, otherwise it is
            // decremented, each only if the value is still the one read; a concurrent change makes
            // it retry, and a missing key ends it.
            do
            {
                if (!host._external.TryGetValue(conversationId, out int current))
                {
                    return;
                }
                exchanged = current <= 1
                    ? host._external.TryRemove(new KeyValuePair<string, int>(conversationId, current))
                    : host._external.TryUpdate(conversationId, current - 1, current);
            } while (!exchanged);
        }
    }

    private sealed class RunnerObservation
    {
        private MileVanAgentHost host;
        private ConversationRunner runner;
        /// <summary>
        /// -1 means no state seen yet, so the first OnChanged while running reports a start;
        /// otherwise it holds the last seen 0 or 1.
        /// </summary>
        private int _wasRunning;
        public RunnerObservation(MileVanAgentHost host, ConversationRunner runner)
        {
            this.host = host;
            this.runner = runner;
            _wasRunning = -1;
        }

        public void OnChanged()
        {
            int now = runner.IsRunning ? 1 : 0;
            // The exchange records and compares in one step, so a start is reported once per
            // change from not running to running even when events arrive concurrently.
            int before = Interlocked.Exchange(ref _wasRunning, now);
            if (before != now && now == 1)
            {
                host.Team.ReportTurnStarted(runner.ConversationId);
            }
            // Activity is reported on every change while running, but only for conversations the
            // team treats as agents.
            if (now == 1 && host.Team.IsAgent(runner.ConversationId))
            {
                host.Team.ReportActivity(
                    runner.ConversationId, DescribeActivity(runner), runner.CompletedToolCalls);
            }
        }

        public void OnFinished(TurnResult result)
        {
            // Resetting to 0 lets the next turn's first Changed report a new start.
            Interlocked.Exchange(ref _wasRunning, 0);
            // Predicts a queued turn will follow: only when this turn was neither cancelled nor
            // failed and the queue is non-empty and not paused.
            bool willStartNext = !result.Cancelled && result.Error == null
                && runner.QueuedMessages.Count > 0 && !runner.QueuePaused;
            AgentTurnOutcome outcome = new AgentTurnOutcome(result.Completed, result.Cancelled, result.Error,
                result.FinalText, result.ToolCalls, willStartNext);
            // The finish report runs on the thread pool, so the event handler returns without
            // awaiting it.
            _ = System.Threading.Tasks.Task.Run(() => host.Team.ReportTurnFinishedAsync(runner.ConversationId, outcome, default));
        }
    }
}

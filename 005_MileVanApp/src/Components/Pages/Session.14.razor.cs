using System.Collections.Concurrent;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Agent.Catalog;
using SydeTor.Chat.Components;
using SydeTor.Coding.Extensions;
using SydeTor.Skills.Models;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Routing;
using Microsoft.AspNetCore.Components;

namespace MileVan.App.Components.Pages;

[Route("/session/{SessionId}")]
public partial class Session : ComponentBase, IDisposable
{
    private const string ConversationGrantLabel = "Allow for this conversation";
    private const int UndoListLimit = 20;

    private IAgentToolProgressBroker? _progressBroker;
    private Timer? _stepClock;
    private string? _recoveryNoticeId;
    private bool _ideAttached;
    private ConversationRunner? _runner;
    private WorkspaceSessionInfo? _session;
    private string? _parentTitle;
    private string? _attachedSessionId;
    private string? _attachedRoot;
    private bool _attachmentsBusy;
    private bool _modelsLoading;
    private bool _showArtifacts;
    private string? _modelError;
    private string? _artifactPath;
    private int _modelGeneration;
    private string? _openError;
    private bool _attaching;
    private bool _showChanges;
    private bool _forceScroll;
    private bool _disposed;
    private int _changeCount;
    private int _refreshToken;
    private int _renderScheduled;
    private long _lastRender;
    private int _attachGeneration;
    private ChatScrollRegion? _scroll;
    private ChatComposer? _composer;
    private WorkspaceChangesSource? _changesSource;
    private ModelCompareDialog? _compare;
    private string? _modelSource;
    private bool _forking;
    private UndoPrompt? _undoPrompt;
    private bool _undoBusy;

    private void AttachCards(WorkspaceHost workspace)
    {
        DetachCards();
        _progressBroker = workspace.Services.GetService<IAgentToolProgressBroker>();
        if (_progressBroker is not null) _progressBroker.Updated += OnStepProgress;

        // Elapsed-time labels must track real time: a step running for a minute needs to read
        // "1m 0s" without the reply around it changing.
        _stepClock = new Timer(_ => RequestRender(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void DetachCards()
    {
        if (_progressBroker is not null) _progressBroker.Updated -= OnStepProgress;
        _progressBroker = null;
        _stepClock?.Dispose();
        _stepClock = null;
        _stepProgress.Clear();
        _stepStarted.Clear();
        // The lock matches the one used where this set is written.
        lock (_permissionChangeRequested) _permissionChangeRequested.Clear();
    }

    private void OnStepProgress(ToolProgressUpdate update)
    {
        var progress = _stepProgress.GetOrAdd(update.ToolCallId, _ => new StepProgress());
        progress.Status = update.Status;
        progress.Fraction = update.Fraction;
        RequestRender();
    }

    /// <summary>What a step is doing right now. Null once it has finished.</summary>
    private string? StepStatus(ToolCallEntry tool)
    {
        // Looking at a finished step also clears its progress and start-time entries. This keeps
        // both dictionaries from growing for the life of the page.
        if (tool.State != ToolCallState.InProgress)
        {
            _stepProgress.TryRemove(tool.ToolCallId, out _);
            // The start time is keyed by Id, while progress is keyed by ToolCallId. Both keys must
            // be removed.
            _stepStarted.TryRemove(tool.Id, out _);
            return null;
        }

        return _stepProgress.TryGetValue(tool.ToolCallId, out var progress) &&
               !string.IsNullOrWhiteSpace(progress.Status)
            ? progress.Status
            : "Running…";
    }

    private double? StepFraction(ToolCallEntry tool)
        => _stepProgress.TryGetValue(tool.ToolCallId, out var progress) ? progress.Fraction : null;

    private bool StepCancelRequested(ToolCallEntry tool)
        => _stepProgress.TryGetValue(tool.ToolCallId, out var progress) && progress.CancelRequested;

    /// <summary>
    /// The first call fixes the start time from the entry timestamp. Later calls return that same
    /// value, so the elapsed time keeps counting steadily.
    /// </summary>
    private DateTime StepStarted(ToolCallEntry tool)
        => _stepStarted.GetOrAdd(tool.Id, _ => tool.AtUtc);

    private void CancelStep(ToolCallEntry tool)
    {
        if (tool.State != ToolCallState.InProgress) return;

        var progress = _stepProgress.GetOrAdd(tool.ToolCallId, _ => new StepProgress());
        // A second click on the same running step does nothing while a cancel is already pending.
        if (progress.CancelRequested) return;
        progress.CancelRequested = true;

        // Cancel returning true means the broker took the request. The flag then stays set until
        // the step finishes.
        if (_progressBroker?.Cancel(tool.ToolCallId) == true) return;

        // Nothing to cancel specifically (a provider-side tool, or the step already returned):
        // the note points the person at stopping the whole turn instead.
        progress.CancelRequested = false;
        AddNote("info", "That step could not be stopped on its own (it may have just finished, be " +
            "waiting for approval, or run inside the provider's session). Use Stop to end the whole turn.");
    }

    private static string PermissionTitle(PermissionEntry entry)
        => string.IsNullOrWhiteSpace(entry.SkillName) ? entry.Title : entry.SkillName!;

    private static string? PermissionTarget(PermissionEntry entry)
        => string.IsNullOrWhiteSpace(entry.FunctionName) ? null : entry.FunctionName;

    /// <summary>
    /// An empty level list never qualifies for a conversation-wide grant, because at least one
    /// level is required. Every level must be below History.
    /// </summary>
    private static bool CanGrantForConversation(PermissionEntry entry)
        => entry.Levels.Count > 0 && entry.Levels.All(level => level < PermissionLevel.History);

    private static PermissionCardDecision? PermissionDecision(PermissionEntry entry) => entry.Approved switch
    {
        null => null,
        false => PermissionCardDecision.Deny,
        _ when entry.Scope == PermissionGrantScope.Conversation => PermissionCardDecision.AllowConversation,
        _ => PermissionCardDecision.AllowOnce,
    };

    private void AnswerQuestion(QuestionEntry entry, string text, IReadOnlyList<string> selected)
        => _runner?.AnswerQuestion(entry.RequestId, text, selected);

    private void SkipQuestion(QuestionEntry entry) => _runner?.DeclineQuestion(entry.RequestId);

    private void DecidePermission(PermissionEntry entry, PermissionCardDecision decision)
    {
        // A conversation-wide grant is only given where every requested level allows it;
        // otherwise the approval covers this one decision.
        var scope = decision == PermissionCardDecision.AllowConversation && CanGrantForConversation(entry)
            ? PermissionGrantScope.Conversation
            : PermissionGrantScope.OneDecision;
        _runner?.Respond(entry.RequestId, decision != PermissionCardDecision.Deny, scope);
    }

    private void ChangePermission(PermissionEntry entry)
    {
        // Only a conversation-wide grant that is still in force has anything to revoke. One-off
        // decisions skip this and go straight to cancelling the turn.
        if (entry.Scope == PermissionGrantScope.Conversation && !entry.GrantRevoked)
            _runner?.RevokePermission(entry.RequestId);

        // While a turn is running, changing a decision stops that turn once per request.
        if (_runner is { IsRunning: true })
        {
            lock (_permissionChangeRequested)
            {
                // The lock is needed because DetachCards clears this set, and that can happen from
                // another attach path.
                if (!_permissionChangeRequested.Add(entry.RequestId))
                    return; // already withdrawing this request's grant
            }

            _runner.Cancel();
        }
    }

    private static RenderFragment? PermissionReceiptNote(PermissionEntry entry) => entry.GrantRevoked
        ? builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sess-muted");
            builder.AddContent(2, "Grant withdrawn; the next request asks again.");
            builder.CloseElement();
        }
        : null;

    private bool CanChangePermission(PermissionEntry entry)
        // A change may be requested while a turn is running, or afterwards for a
        // conversation-wide grant that is still in force.
        => entry.Approved is not null
            && (_runner?.IsRunning == true || (entry.Scope == PermissionGrantScope.Conversation && !entry.GrantRevoked));

    private bool PermissionChangeRequested(PermissionEntry entry)
    {
        lock (_permissionChangeRequested)
            return _permissionChangeRequested.Contains(entry.RequestId) && _runner?.IsRunning == true;
    }

    /// <summary>
    /// The notice that recovery actions attach to: the latest cancelled turn or failure of all
    /// lanes, unless the person has moved on since. Null while a turn is running.
    /// </summary>
    private static string? FindRecoveryNotice(IReadOnlyList<TranscriptEntry> entries, bool running)
    {
        if (running) return null;

        // Scans from newest to oldest. The first match decides the result, so notices older than
        // the latest request are never offered for recovery.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            switch (entries[index])
            {
                case NoticeEntry { Kind: NoticeKind.TurnCancelled or NoticeKind.AllLanesFailed } notice:
                    return notice.Id;
                case UserEntry { IsContinuation: false }:
                // An assistant entry with empty or null text does not count as an answer. The scan
                // continues past it.
                case AssistantEntry { IsStreaming: false } answered when (answered.Text?.Length ?? 0) > 0:
                    // The person moved on or the last answer is complete: nothing needs recovery.
                    return null;
            }
        }

        return null;
    }

    /// <summary>The newest request (not its automatic follow-ups), which Retry and Edit act on.</summary>
    private UserEntry? LastRequest()
        => _runner?.Entries.OfType<UserEntry>().LastOrDefault(user => !user.IsContinuation);

    private IReadOnlyList<ChatNoticeAction> RecoveryActions(NoticeEntry notice)
    {
        var actions = new List<ChatNoticeAction>();
        var runner = _runner;
        if (runner is null) return actions;

        if (runner.HasInterruptedWork)
        {
            actions.Add(new ChatNoticeAction("Continue interrupted work", EventCallback.Factory.Create(this, ContinueInterruptedWork))
            {
                Title = "Inspect saved results, then continue the remaining work",
                Style = ChatNoticeActionStyle.Flexible,
            });
        }

        if (LastRequest() is { } request)
        {
            actions.Add(new ChatNoticeAction("Retry", EventCallback.Factory.Create(this, () => RetryRequestAsync(request)))
            {
                Title = "Send the same request again",
                Style = actions.Count == 0 ? ChatNoticeActionStyle.Flexible : ChatNoticeActionStyle.Secondary,
            });
            actions.Add(new ChatNoticeAction("Edit", EventCallback.Factory.Create(this, () => EditRequest(request)))
            {
                Title = "Put the request back in the composer so you can change it",
                Style = ChatNoticeActionStyle.Secondary,
            });
        }

        if (runner.QueuePaused && runner.QueuedMessages.Count > 0)
        {
            actions.Add(new ChatNoticeAction("Run queued follow-ups", EventCallback.Factory.Create(this, ResumeQueueAsync))
            {
                Style = ChatNoticeActionStyle.Secondary,
            });
        }

        if (notice.Kind == NoticeKind.AllLanesFailed)
        {
            actions.Add(new ChatNoticeAction("Lane settings", EventCallback.Factory.Create(this, () => Nav.NavigateTo("/settings")))
            {
                Title = "Check the configured lanes and keys",
                Style = ChatNoticeActionStyle.Secondary,
            });
        }

        return actions;
    }

    private Task RetryRequestAsync(UserEntry request) => StartTurnAsync(
        request.Text, string.IsNullOrEmpty(_lane) ? null : _lane, request.Attachments);

    private void EditRequest(UserEntry request) => _draft = request.Text;

    private static string RecoveryTitle(NoticeEntry notice) =>
        notice.Kind == NoticeKind.AllLanesFailed
            ? "No lane could finish this"
            : "Let’s get this moving again";

    [Inject] private IdeIntegration Ide { get; set; } = default!;

    private IReadOnlyList<EditorTarget> EditorTargets(ToolCallEntry tool)
    {
        // A running step can still change its input and result, so its targets are not extracted
        // or cached yet.
        if (tool.State == ToolCallState.InProgress) return [];

        // The cache key uses lengths and state only, not the content. An edit that keeps both
        // lengths unchanged reuses the cached targets.
        var hash = HashCode.Combine(tool.InputJson.Length, tool.Result?.Length ?? -1, tool.State);
        if (_editorTargets.TryGetValue(tool.Id, out var cached) && cached.Hash == hash)
            return cached.Targets;
        var targets = ToolFileReferences.Extract(tool.InputJson, tool.Result);
        _editorTargets[tool.Id] = (hash, targets);
        return targets;
    }

    /// <summary>
    /// Picks up anything the user selected in the open editor for THIS conversation while no
    /// card here was attached: the host can switch workspaces between a selection event and
    /// this handler running, and a selection must not be stranded behind that.
    /// </summary>
    private bool TakeIdeSelection()
    {
        if (_runner is null) return false;

        // The pending selection is taken out of Ide, so it is added to the draft only once, even
        // if both this handler and AttachAsync run.
        var reference = Ide.TakePending(SessionId);
        if (reference is null) return false;

        _draft = IdeReferenceFormatter.AppendToDraft(_draft, reference);
        return true;
    }

    /// <summary>Attention handed over by the desktop shell, on the HTML dispatcher.</summary>
    private void AttachIde()
    {
        if (_ideAttached) return;
        _ideAttached = true;
        Ide.SelectionRouted += OnIdeSelectionRouted;
    }

    private void DetachIde()
    {
        if (!_ideAttached) return;
        _ideAttached = false;
        Ide.SelectionRouted -= OnIdeSelectionRouted;
    }

    private void OnIdeSelectionRouted(string sessionId)
    {
        // Events for other sessions are ignored. Ordinal matching means that ids differing only in
        // case are treated as different sessions.
        if (_disposed || !string.Equals(sessionId, SessionId, StringComparison.Ordinal)) return;

        _ = InvokeAsync(async () =>
        {
            // A still-loading page picks the selection up in AttachAsync; attaching to the
            // app would land it on whichever conversation is currently shown instead.
            if (_disposed || _attaching) return;
            if (TakeIdeSelection())
            {
                StateHasChanged();
                await FocusComposerAsync();
            }
        });
    }

    /// <summary>Moves keyboard focus into the composer, best effort: it is absent until the
    /// bridge lays out, and browsers are free to refuse programmatic focus.</summary>
    private async Task FocusComposerAsync()
    {
        try
        {
            if (_composer is not null) await _composer.FocusAsync();
        }
        catch (Exception error) when (error is Microsoft.JSInterop.JSException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// True from the moment a request is accepted until the model starts producing output or
    /// finally stops. This is what gives immediate feedback before the first token, which can
    /// otherwise look like silence while a provider works through prompt processing.
    /// </summary>
    private static bool ShowWorkingIndicator(IReadOnlyList<TranscriptEntry> entries)
        => entries.Count == 0 || !(entries[^1] switch
        {
            AssistantEntry e => e.IsStreaming,
            ToolCallEntry t => t.State == ToolCallState.InProgress,
            PermissionEntry p => p.IsPending,
            _ => false,
        });

    private async Task LoadCustomCommandsAsync(string repositoryRoot)
    {
        // Built-in command names are passed along so a custom command cannot shadow one.
        var dataRoot = App.Paths.RootDirectory;
        // The built-in names are collected before Task.Run, so the background call does not touch
        // component state.
        var builtIn = BuiltInSlashCommands.Select(command => command.Name).ToArray();
        try
        {
            _customCommands = await Task.Run(() =>
                CustomCommandCatalog.Discover(repositoryRoot, dataRoot, builtIn));
        }
        catch (Exception error)
        {
            // If discovery fails, the list falls back to the built-in commands only, and opening
            // the session carries on.
            _customCommands = [];
            DesktopHost.LogToFile("Could not read custom commands: " + error.Message);
        }
        _slashCommands =
        [
            .. BuiltInSlashCommands,
            .. _customCommands.Select(command => new SlashCommand(command.Name, command.Description)),
        ];
    }

    private string? ExpandCustomCommand(string text)
    {
        if (!CustomCommandCatalog.TryParseInvocation(text, out var name, out var arguments))
            return null;
        var command = CustomCommandCatalog.Find(_customCommands, name);
        return command is null ? null : CustomCommandExpander.Expand(command, arguments);
    }

    /// <summary>The lanes a new conversation may use: what this workspace has configured.</summary>
    private IReadOnlyList<CodingLane> Lanes => App.Workspace?.Lanes ?? [];

    private IReadOnlyList<SlashCommand> SlashCommands => _slashCommands;

    private WorkspaceChangesSource? ChangesSource
    {
        get
        {
            var workspace = App.Workspace;
            if (workspace is null) return null;
            // A new source is created only when the workspace instance changes. Otherwise the same
            // object is reused across renders.
            if (!ReferenceEquals(_changesSource?.Host, workspace))
                _changesSource = new WorkspaceChangesSource(workspace);
            return _changesSource;
        }
    }

    private IEnumerable<string> ModelChoices => _models
        .Prepend(_model)
        .Where(m => m.Length is > 0)
        .Distinct(StringComparer.Ordinal);

    protected override void OnInitialized()
    {
        App.Changed += OnAppChanged;
        AttachIde();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Navigating between sessions re-runs this method, and the runner for the session we
        // are leaving must not keep streaming into a hidden subscription.
        if (!string.Equals(_attachedSessionId, SessionId, StringComparison.Ordinal))
            await AttachAsync();
    }

    private async Task AttachAsync()
    {
        // Each attach gets its own generation number. A newer navigation bumps it, and the older
        // attach then sees the mismatch after its awaits and stops before it wires up a runner.
        var generation = ++_attachGeneration;
        _attaching = true;
        _loading = true;
        try
        {
            // Handlers on the previous runner are removed before any state is reset, so a
            // streaming turn cannot write into the newly opened session.
            Detach();
            _attachedSessionId = SessionId;
            _notes.Clear();
            _expanded.Clear();
            _draft = "";
            _openError = null;
            _changeCount = 0;

            _session = await App.Sessions.GetAsync(SessionId);
            _parentTitle = _session?.ParentSessionId is { } parent
                ? (await App.Sessions.GetAsync(parent))?.Title
                : null;

            var workspace = App.Workspace;
            _attachedRoot = workspace?.RepositoryRoot;
            // This check is needed after the awaits above, because another AttachAsync may have
            // started while they ran.
            if (generation != _attachGeneration) return;
            var scheduled = App.ScheduledRuns.TryGetRunner(SessionId);
            if (scheduled is not null || (workspace is not null && _session is not null &&
                SameRepository(_session.RepositoryRoot, workspace.RepositoryRoot)))
            {
                // A runner from a scheduled run is used even when the session's repository is not
                // the open workspace.
                var runner = scheduled ?? await App.GetRunnerAsync(SessionId);
                // Re-read after every await: anything can rename or move the session under us.
                _session = await App.Sessions.GetAsync(SessionId);
                // The generation is checked again after the runner await. Without this, an
                // outdated attach could subscribe to a runner for a session that is no longer
                // shown.
                if (generation != _attachGeneration) return;
                if (runner is not null && _session is not null)
                {
                    _runner = runner;
                    if (workspace is not null) AttachCards(workspace);
                    runner.Changed += OnRunnerChanged;
                    runner.TurnFinished += OnTurnFinished;

                    _lane = ResolveLane(_session.LaneName);
                    await LoadCustomCommandsAsync(_session.RepositoryRoot);
                    await LoadModelsAsync();
                    _forceScroll = true;
                    // The workspace might already have changed between the selection event and
                    // this attach completing: pick the selection up now that the runner exists.
                    TakeIdeSelection();
                }
            }
        }
        catch (Exception error)
        {
            _notes.Add(new Note("error", "Could not open this session.", error.Message));
        }
        finally
        {
            // Only the newest attach may clear the loading flags. An older one finishing late must
            // not hide the spinner of the attach that replaced it.
            if (generation == _attachGeneration)
            {
                _loading = false;
                _attaching = false;
            }
        }
    }

    private void Detach()
    {
        _modelGeneration++;
        _attachments = [];
        _attachmentsBusy = false;
        if (_runner is not null)
        {
            _runner.Changed -= OnRunnerChanged;
            _runner.TurnFinished -= OnTurnFinished;
        }
        DetachCards();
        _runner = null;
    }

    private static bool SameRepository(string first, string second)
        => string.Equals(
            Path.GetFullPath(first).TrimEnd('\\', '/'),
            Path.GetFullPath(second).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The conversation's saved lane if it still exists in this workspace's OPTIONS,
    /// otherwise the configured default. Must agree with what the runner actually resolves:
    /// a stale saved lane name used to be shown here while the runner fell back to the
    /// default, sending a model mismatched to the displayed lane.
    /// </summary>
    private string ResolveLane(string? preferred)
    {
        var lanes = Lanes;
        // Newest decision first: an explicit choice, then what this person last asked for,
        // then the workspace policy.
        foreach (var candidate in (string?[])[
            preferred, App.Preferences.Current.DefaultLane, App.Workspace?.LaneOptions.DefaultLane])
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var match = lanes.FirstOrDefault(l => string.Equals(l.Name, candidate, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match.Name;
        }

        // If no candidate matches, the first configured lane is used. With no lanes at all the
        // result is an empty string.
        return lanes.FirstOrDefault()?.Name ?? "";
    }

    // ---- actions --------------------------------------------------------

    /// <summary>
    /// For a conversation whose repository is not the open workspace: open that repository,
    /// then attach to the conversation again.
    /// </summary>
    private async Task OpenSessionRepositoryAsync()
    {
        if (_session is null) return;
        _openError = null;
        _loading = true;
        StateHasChanged();

        string? openError = null;
        if (!await App.OpenWorkspaceAsync(_session.RepositoryRoot))
            openError = App.LastError ?? "Could not open the repository.";
        // Clearing this bypasses the session-id check, so the attach runs even when the id has not
        // changed.
        _attachedSessionId = null; // force AttachAsync to run again
        await AttachAsync();
        // AttachAsync clears the error, so it is set again once the attach has finished.
        _openError = openError;
    }

    private void OnAppChanged()
    {
        if (_disposed) return;
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;
            // A reattach is not started while another attach or a workspace switch is in progress.
            // Doing so would race with it, so only a render is requested.
            if (_attaching || App.IsOpeningWorkspace)
            {
                RequestRender();
                return;
            }

            // The app switched workspaces, or our runner was cancelled already and the app has
            // since let another conversation take the slot. Either way this page's snapshot is
            // no longer the truth.
            var stale = !string.Equals(App.Workspace?.RepositoryRoot, _attachedRoot, StringComparison.OrdinalIgnoreCase)
                || _runner is not null && App.TryGetRunner(SessionId) != _runner
                || _runner is null && App.ScheduledRuns.TryGetRunner(SessionId) is not null;
            // A reattach happens only when this page is still attached to the same session id.
            // This prevents a reattach for a session the page has already left.
            if (stale && _attachedSessionId == SessionId)
            {
                _attachedSessionId = null; // force a real reattach
                await AttachAsync();
                StateHasChanged();
                return;
            }

            RequestRender();
        });
    }

    private void OnRunnerChanged() => RequestRender();

    // Renders are coalesced to at most ten per second, and the wait runs on the thread pool.
    private void RequestRender()
    {
        if (_disposed) return;
        // Only one render can be pending at a time. Calls that arrive while one is scheduled are
        // dropped, because the pending render will show their state anyway.
        if (Interlocked.Exchange(ref _renderScheduled, 1) == 1) return;

        // Leaves 100 ms between renders at most ten times a second. Example: the last render was
        // 30 ms ago, so the wait is 70 ms. If the last one was 250 ms ago the result is negative,
        // and Math.Max sets it to 0.
        var wait = (int)Math.Max(0, 100 - (Environment.TickCount64 - Interlocked.Read(ref _lastRender)));
        _ = Task.Run(async () =>
        {
            if (wait > 0) await Task.Delay(wait);
            // The flag is cleared before the render is queued. Changes that land after this point
            // schedule a fresh render, so they are not lost.
            Interlocked.Exchange(ref _renderScheduled, 0);
            Interlocked.Exchange(ref _lastRender, Environment.TickCount64);
            _ = InvokeAsync(StateHasChanged);
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Without a runner or a mounted scroll region there is nothing to follow.
        if (_runner is null || _scroll is null) return;
        // Follow the stream while a turn runs, and always snap when the person sent something.
        if (_runner.IsRunning || _forceScroll)
        {
            var snap = _forceScroll;
            // Cleared before the await, so a render that happens during the scroll does not snap a
            // second time.
            _forceScroll = false;
            // Best effort, and never on the render path: the script may not have attached yet.
            try { await _scroll.ScrollToBottomAsync(snap); }
            catch { }
        }
    }

    private void OnTurnFinished(TurnResult result)
    {
        if (_disposed) return;
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;
            if (result.WorkspaceChanged) _refreshToken++;
            // If the session cannot be read, the last known copy is kept.
            _session = await App.Sessions.GetAsync(SessionId) ?? _session;
            // The lane is resolved again after each turn, because the turn may have saved a
            // different lane for the session.
            _lane = ResolveLane(_session?.LaneName);
            await LoadModelsAsync();
            StateHasChanged();
        });
    }
}

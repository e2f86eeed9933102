/*
 * Wires the session page to the app's action catalog, action runs, side-by-side model comparisons,
 * preview attachments and assistance model choices. AttachActionsSubscription hooks app events.
 * Catalog changes reload the actions off the renderer thread, rebuild the slash command list and
 * resync the run banner. Run progress updates the banner unless the user dismissed that run. A
 * comparison is saved onto the runner that started it once both sides end, and either a live or a
 * saved one can carry the chat on. Preview callbacks re-check CanUsePreview after each await so a
 * switched task or reloaded workspace turns them into no-ops or errors.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using MileVan.Hosting;
using MileVan.Hosting.Projects;
using SydeTor.Chat.Components;

namespace MileVan.App.Components.Pages;

/// <summary>Codex/Claude-style chat panel; the work consequence of the left-nav sessions.</summary>
public partial class Session : ComponentBase, IDisposable
{
    /// <summary>
    /// Run shown in the action banner. It is set by progress events, SyncSessionActionRun and
    /// InvokeSessionActionAsync, and cleared by DismissSessionActionRun.
    /// </summary>
    private CodingActionRunProgress? _sessionActionRun;
    /// <summary>
    /// Run id the user dismissed. Progress events and syncs carrying this id are ignored so the
    /// banner stays closed. A new invocation resets it to null.
    /// </summary>
    private string? _dismissedActionRunId;
    /// <summary>
    /// Handle from App.RegisterSessionActionHost. It is disposed before a new registration and on
    /// detach.
    /// </summary>
    private IDisposable? _sessionActionHostRegistration;
    /// <summary>
    /// Coalescing flag for catalog reloads: 1 while a reload is queued or running, 0 otherwise. It
    /// is only touched through Interlocked.
    /// </summary>
    private int _actionsReloadPending;
    /// <summary>
    /// Set together with _assistanceEditSession by BeginAssistanceEdit, which ties the edit
    /// revision to the session open at that moment.
    /// </summary>
    private long _assistanceEditRevision;
    private string? _assistanceEditSession;
    private IAgentToolProgressBroker? _progressBroker;
    private System.Threading.Timer? _stepClock;

    /// <summary>
    /// Built fresh on every read. The third flag is true when either the project command acceptance
    /// or the general acceptance passed; with no runner both checks are null, so it is false.
    /// </summary>
    private CodingActionSurfaceContext CurrentActionSurfaceContext
        => new(
            HasPostWorkChanges,
            _session?.TaskWorktree is not null,
            _runner?.ProjectCommandAcceptance?.Status == CodingAcceptanceStatus.Passed
                || _runner?.Acceptance?.Status == CodingAcceptanceStatus.Passed);

    private IEnumerable<CodingActionResolved> AfterResultActions
    {
        get
        {
            // One context snapshot is shared by every element's surface check in this enumeration.
            var ctx = CurrentActionSurfaceContext;
            // Lazy query, re-run on each enumeration. The project-commands action shows here only
            // when it is allowed and the command strip is not open; a null strip counts as not
            // open because of the != true test. Items order by placement order, with 0 when there
            // is none, then by name ignoring case. Orders 2, none and 1 give none, 1, 2.
            return _sessionActions
                .Where(a => a.MatchesSurface(CodingActionPlacementSurface.AfterResult, ctx))
                .Where(a => !IsBuiltInProjectCommands(a) || (CanShowProjectCommands && _commandStrip?.IsProjectOpen != true))
                .OrderBy(a => a.FindPlacement(CodingActionPlacementSurface.AfterResult)?.Order ?? 0)
                .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
        }
    }

    private IEnumerable<CodingActionResolved> RailActions
    {
        get
        {
            var ctx = CurrentActionSurfaceContext;
            // Unlike the after-result list, the rail keeps the project-commands action whenever
            // CanShowProjectCommands holds, whatever the strip state.
            return _sessionActions
                .Where(a => a.MatchesSurface(CodingActionPlacementSurface.Rail, ctx))
                .Where(a => !IsBuiltInProjectCommands(a) || CanShowProjectCommands)
                .OrderBy(a => a.FindPlacement(CodingActionPlacementSurface.Rail)?.Order ?? 0)
                .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Only a BuiltIn action whose handler is project-commands, compared ignoring case, qualifies.
    /// </summary>
    private static bool IsBuiltInProjectCommands(CodingActionResolved action)
        => action.Kind == CodingActionKind.BuiltIn
            && string.Equals(action.Definition.BuiltInHandler, "project-commands", StringComparison.OrdinalIgnoreCase);

    private void AttachActionsSubscription()
    {
        // These handlers keep the page referenced from App, so every attach needs a matching
        // DetachActionsSubscription.
        App.ActionsChanged += OnActionsChanged;
        App.ActionRunProgressChanged += OnActionRunProgressChanged;
    }

    private void DetachActionsSubscription()
    {
        App.ActionsChanged -= OnActionsChanged;
        App.ActionRunProgressChanged -= OnActionRunProgressChanged;
        // Dropping the registration here stops the host from routing project-command requests to
        // this page.
        _sessionActionHostRegistration?.Dispose();
        _sessionActionHostRegistration = null;
    }

    private void RegisterSessionBuiltInActionHost()
    {
        // Disposing first keeps at most one live registration per page. A blank SessionId leaves
        // no new one.
        _sessionActionHostRegistration?.Dispose();
        if (string.IsNullOrWhiteSpace(SessionId)) return;
        // The captured id pins the handler to this session. RunSessionBuiltInActionAsync compares
        // it with the current SessionId to refuse calls after the page has moved on.
        var targetSessionId = SessionId;
        _sessionActionHostRegistration = App.RegisterSessionActionHost(
            targetSessionId,
            handler => RunSessionBuiltInActionAsync(targetSessionId, handler));
    }

    /// <summary>
    /// Opens Build / Run / Test for the host. False when the page is gone, shows another session than
    /// the one it registered for, or cannot show the commands now.
    /// </summary>
    private async Task<bool> RunSessionBuiltInActionAsync(string targetSessionId, string? requestSessionId)
    {
        if (_disposed || SessionId != targetSessionId || !CanShowProjectCommands) return false;
        // The host may call in from any thread, so the open and the redraw go through the dispatcher.
        await InvokeAsync(() => { OpenProjectCommandsFromHost(); StateHasChanged(); });
        return true;
    }

    private void OnActionsChanged()
    {
        if (_disposed) return;
        // Exchange returns the old value. If it was already 1, a reload is pending and this event
        // is dropped, so three rapid events produce one reload.
        if (Interlocked.Exchange(ref _actionsReloadPending, 1) == 1) return;
        _ = InvokeAsync(async () =>
        {
            try
            {
                if (_disposed) return;
                // Uses the session's repository root, or the app's root when no session is loaded.
                await LoadSessionActionsAsync(_session?.RepositoryRoot ?? App.RepositoryRoot);
                SyncSessionActionRun();
                RequestRender();
            }
            finally
            {
                // Reset in finally, so a failed load still lets later changes schedule a reload.
                Interlocked.Exchange(ref _actionsReloadPending, 0);
            }
        });
    }

    private void OnActionRunProgressChanged(CodingActionRunProgress progress)
    {
        if (_disposed) return;
        if (progress.RunId == _dismissedActionRunId) return;
        // Accepts progress for this session, or for the run already in the banner even when its
        // session id differs.
        if (string.Equals(progress.SessionId, SessionId, StringComparison.Ordinal)
            || string.Equals(_sessionActionRun?.RunId, progress.RunId, StringComparison.Ordinal))
        {
            _sessionActionRun = progress;
            RequestRender();
        }
    }

    private async Task LoadSessionActionsAsync(string repositoryRoot)
    {
        try
        {
            // Catalog loading can touch disk, so it stays off the renderer thread.
            _sessionActions = await Task.Run(() => App.ListActionsAsync(repositoryRoot));
        }
        catch (Exception ex)
        {
            // On failure the list is emptied, so the rail shows no actions and slash commands fall
            // back to the built-ins and custom ones.
            _sessionActions = System.Array.Empty<CodingActionResolved>();
            DesktopHost.LogToFile($"Could not load actions: {ex.Message}");
        }

        // Runs after success and failure alike, so the slash list always matches _sessionActions.
        RebuildSlashCommandList();
    }

    private void RebuildSlashCommandList()
    {
        // Seeded with built-in names. Add returns false for a name already present, ignoring case.
        // Built-ins therefore win over actions, and actions over custom commands: an action id
        // Build is skipped when a built-in build exists.
        var builtIn = new HashSet<string>(BuiltInSlashCommands.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        var commands = new List<SlashCommand>(BuiltInSlashCommands);
        foreach (var action in _sessionActions)
        {
            if (!action.SupportsSlash) continue;
            if (!builtIn.Add(action.Id)) continue;
            var desc = string.IsNullOrWhiteSpace(action.Description) ? action.Name : action.Description;
            // The label uses the description, or the name when the description is blank.
            commands.Add(new SlashCommand(action.Id, $"{desc} (Action · 0 tokens)"));
        }

        foreach (var cmd in _customCommands)
        {
            if (!builtIn.Add(cmd.Name)) continue;
            commands.Add(new SlashCommand(cmd.Name, cmd.Description));
        }

        _slashCommands = commands;
    }

    private void SyncSessionActionRun()
    {
        // The session's newest run wins unless it is the dismissed one.
        var latest = App.ActionRunner.LatestForSession(SessionId);
        if (latest is not null && latest.RunId != _dismissedActionRunId)
        {
            _sessionActionRun = latest;
            return;
        }

        // Keep an already-running banner pinned — the recent-runs list can evict the original
        // record, which would leave an in-flight build with nothing to stop.
        if (_sessionActionRun is { } cur)
        {
            // Otherwise the shown run is refreshed from the recent list by id. If it is no longer
            // listed, the current record stays as is.
            var refreshed = App.ActionRunner.RecentRuns.FirstOrDefault(r => r.RunId == cur.RunId);
            if (refreshed is not null && refreshed.RunId != _dismissedActionRunId)
                _sessionActionRun = refreshed;
        }
    }

    private Task InvokeRailActionAsync(CodingActionResolved action)
    {
        // From the rail, project commands toggle the strip; InvokeSessionActionAsync opens it
        // instead.
        if (IsBuiltInProjectCommands(action))
        {
            ToggleProjectCommandsFromHost();
            return Task.CompletedTask;
        }
        return InvokeSessionActionAsync(action);
    }

    private async Task InvokeSessionActionAsync(
        CodingActionResolved action,
        Dictionary<string, string?>? arguments = null,
        bool bypassApproval = false)
    {
        if (IsBuiltInProjectCommands(action))
        {
            OpenProjectCommandsFromHost();
            return;
        }
        // A fresh invocation clears the dismissal so its own banner can appear.
        _dismissedActionRunId = null;
        var result = await App.RunActionAsync(action, SessionId, _workingRoot, _lane, _model, arguments, bypassApproval);
        // The banner record is looked up by the returned RunId and is null when the recent list
        // lacks it.
        _sessionActionRun = App.ActionRunner.RecentRuns.FirstOrDefault(r => r.RunId == result.RunId);
        StateHasChanged();
    }

    private Task StopSessionActionAsync(string runId)
    {
        return App.ActionRunner.StopAsync(runId);
    }

    private async Task ApproveAndRunSessionActionAsync(CodingActionRunProgress run)
    {
        // Without an approval hash or repository root there is nothing to approve, so nothing
        // runs.
        if (string.IsNullOrEmpty(run.ApprovalSha256) || string.IsNullOrEmpty(run.RepositoryRoot))
            return;
        // Approves the exact hash first, then reloads the action and runs it with approval
        // bypassed.
        await App.ActionStore.ApproveProjectActionAsync(run.RepositoryRoot, run.ActionId, run.ApprovalSha256);
        var action = await App.ActionStore.GetAsync(run.ActionId, run.Scope, run.RepositoryRoot);
        if (action is not null)
            await InvokeSessionActionAsync(action, bypassApproval: true);
    }

    private async Task SubmitSessionActionInputsAsync(
        (CodingActionRunProgress run, Dictionary<string, string?> arguments) submission)
    {
        // Re-fetches the action and reruns it with the entered arguments. A missing action ends
        // quietly.
        var action = await App.ActionStore.GetAsync(
            submission.run.ActionId, submission.run.Scope, submission.run.RepositoryRoot);
        if (action is not null)
            await InvokeSessionActionAsync(action, submission.arguments);
    }

    private async Task FixSessionActionWithAgentAsync(CodingActionRunProgress run)
    {
        // The failed run becomes a handoff prompt sent as an ordinary chat message.
        var prompt = AppState.BuildFailureHandoffPrompt(run);
        await SendAsync(prompt);
    }

    /// <summary>
    /// Runs the routed model directly (no task) to author an action, surfacing status in the conversation.
    /// </summary>
    private async Task RunFastActionAuthoringAsync(string? prompt)
    {
        // A blank prompt opens the actions page instead of authoring.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            Nav.NavigateTo("/actions");
            return;
        }

        AddNote("info", "Building action…", prompt);
        // Rendered before the await so the "Building action" note is visible while authoring runs.
        StateHasChanged();
        try
        {
            var result = await App.AuthorActionAsync(prompt, SessionId, _lane, _model);
            if (result.Success)
                AddNote("info", result.Message, $"Finished in {result.Elapsed.TotalSeconds:0.0}s. UI pins updated live.");
            else
                AddNote("warn", result.Message, result.Error);
        }
        catch (Exception ex)
        {
            // Errors end as a warning note and do not leave this method.
            AddNote("warn", "Could not build action.", ex.Message);
        }
    }

    private void DismissSessionActionRun()
    {
        // The id is captured before the banner is cleared so later events for this run stay
        // hidden.
        _dismissedActionRunId = _sessionActionRun?.RunId;
        _sessionActionRun = null;
    }

    private void TakePendingActionPrompt()
    {
        var prompt = App.ConsumePendingActionPrompt();
        // Sent only when a runner exists and can take messages. The send goes through InvokeAsync
        // onto the renderer.
        if (!string.IsNullOrWhiteSpace(prompt) && _runner is not null && CanDeliverTo(_runner))
            _ = InvokeAsync(() => SendAsync(prompt));
    }

    private string? _recoveryNoticeId;

    private const string ConversationGrantLabel = "Allow for this conversation";

    private SessionComposerDraftStore.Editor? _draftEditor;
    private TaskContextSource _contextSource;
    private bool _favoriteBusy;
    private string? _favoriteError;
    private GoalMessageKind _goalMessageKind;
    private bool _goalMessagePreparing;
    private bool _ideAttached;
    private (ConversationRunner Runner, RouteSwitchReceipt Receipt)? _routeSwitchFeedback;
    private ConversationRunner? _runner;
    private WorkspaceSessionInfo? _session;
    private string? _parentTitle;
    private string? _attachedSessionId;
    private string? _attachedRoot;
    private Guid? _attachedRuntimeScope;
    private int _composerGeneration;
    /// <summary>
    /// Bumped whenever code here rewrites the draft text.
    /// </summary>
    private long _draftRevision;
    private bool _attachmentsBusy;
    private bool _modelsLoading;
    private bool _showArtifacts;
    private string? _modelError;
    private string? _artifactPath;
    private string? _workingRoot;
    private WorkspaceChangesSource _changesSource;
    private Func<CancellationToken, Task>? _validateWorkingRoot;
    private int _modelGeneration;
    private string? _openError;
    private TaskObservation _observation;
    private string? _observationReason;
    private string? _attachFailure;
    private bool _attaching;
    private bool _appChangedDuringAttach;
    private bool _showChanges;
    /// <summary>
    /// Set after a continuation is sent so the transcript scrolls to the new turn.
    /// </summary>
    private bool _forceScroll;
    /// <summary>
    /// Checked by event handlers and async continuations so they do nothing after disposal.
    /// </summary>
    private bool _disposed;
    private int _changeCount;
    private int _refreshToken;
    private int _changesReviewRefresh;
    private int _reviewBudgetRefresh;
    private int _renderScheduled;
    private long _lastRender;
    /// <summary>
    /// Compared with a preview scope's Generation in CanUsePreview; a different value marks the
    /// scope as from an earlier attach.
    /// </summary>
    private int _attachGeneration;
    private ChatScrollRegion? _scroll;
    private ChatComposer? _composer;
    private ComposerModelPicker? _runtimeModelPicker;
    private TaskPreviewPanel? _previewPanel;
    private BackgroundShellStrip? _commandStrip;
    private string? _localRuntimeStatus;
    private bool _railHidden;
    private bool _focusComposerPending;
    private AttachmentIntake? _attachmentIntake;
    private ModelCompareDialog? _compare;
    private SideBySideDialog? _sideBySideDialog;
    /// <summary>
    /// Live comparison in the split view; _sideBySideRunner holds the runner it started from.
    /// </summary>
    private SideBySideComparisonSession? _sideBySide;
    private ConversationRunner? _sideBySideRunner;
    /// <summary>
    /// A saved comparison reopened from the transcript, separate from any live one.
    /// </summary>
    private SideBySideComparisonRecord? _sideBySideResults;
    private string? _modelSource;
    private bool _forking;
    private const int UndoListLimit = 20;
    private UndoPrompt _undoPrompt;
    private bool _undoBusy;

    /// <summary>Why a send waits, while this task's inference setting is being saved or was left unconfirmed.</summary>
    private string _destinationDeliveryMessage =>
        _destinationDeliveryBlocks.TryGetValue(SessionId, out var saving) && saving
            ? "Wait for the inference setting to be saved before sending."
            : "Reopen this task to confirm its inference setting before sending.";

    /// <summary>Closes a saved side-by-side comparison that was reopened from the transcript.</summary>
    private void CloseSideBySideResults() => _sideBySideResults = null;

    /// <summary>
    /// Runs <paramref name="request"/> in the split view, both sides at once beside this conversation. Once both
    /// sides ended, the comparison is saved in the conversation, where the transcript reopens it.
    /// </summary>
    private void StartSideBySide(SideBySideComparisonRequest request)
    {
        // Needs a runner that can take messages and is idle, a workspace host, and no comparison
        // already running.
        if (_runner is not { } runner || App.Workspace is not { } host || !CanDeliverTo(runner) || runner.IsRunning || ComparisonInProgress)
        {
            AddNote("warn", "Wait for the current turn or comparison to finish, then compare again.");
            return;
        }
        // Any earlier comparison is closed first, stopping its sides.
        CloseSideBySide();
        var comparison = new SideBySideComparisonSession(request, SideBySideTurnRunner.For(host.Services, SessionId));
        _sideBySide = comparison;
        _sideBySideRunner = runner;
        // Not awaited. The runner is passed in so the record lands on the conversation that
        // started it even if the page changes afterwards.
        _ = SaveSideBySideAsync(comparison, runner);
    }

    private async Task SaveSideBySideAsync(SideBySideComparisonSession comparison, ConversationRunner runner)
    {
        await comparison.Completion;
        // The record gets a new GUID in N format, 32 hex digits with no hyphens.
        runner.RecordSideBySideComparison(comparison.ToRecord(Guid.NewGuid().ToString("N")));
        // Skips the redraw once the page is disposed, but the record is still saved.
        if (!_disposed) await InvokeAsync(StateHasChanged);
    }

    /// <summary>Reopens a saved comparison from its card in the transcript; nothing reruns.</summary>
    private Task OpenSideBySideResultsAsync(SideBySideComparisonRecord record)
    {
        _sideBySideResults = record;
        return Task.CompletedTask;
    }

    /// <summary>A saved comparison's card line: each side's route, how it ended, its time and its tokens.</summary>
    private static string FormatSideBySideCardSummary(SideBySideComparisonRecord record) =>
        string.Join(" · ", new[] { record.Left, record.Right }.Select(pane =>
            $"{pane.Label}: {pane.ModelDisplay ?? pane.LaneName} {pane.Status}, {pane.Elapsed.TotalSeconds:0.0}s"
            + (pane.TotalTokens > 0 ? $", {pane.TotalTokens:N0} tokens" : "")));

    /// <summary>Closes the split view; a side still running is stopped.</summary>
    private void CloseSideBySide()
    {
        _sideBySide?.CancelAll();
        _sideBySide = null;
        _sideBySideRunner = null;
    }

    /// <summary>Closes the split view and carries the conversation on from the chosen answer.</summary>
    private Task ContinueFromActiveSideBySideAsync(SideBySideContinueChoice choice)
    {
        if (_sideBySide is not { } comparison || _sideBySideRunner is not { } runner) return Task.CompletedTask;
        // The record uses an empty id and only feeds the continuation; this path does not record
        // it on the runner.
        var record = comparison.ToRecord("");
        // The runner was copied out beforehand because CloseSideBySide nulls _sideBySideRunner.
        CloseSideBySide();
        return ContinueFromSideBySideAsync(runner, record, choice);
    }

    /// <summary>Closes a reopened comparison and carries the conversation on from the chosen answer.</summary>
    private Task ContinueFromSavedSideBySideAsync((SideBySideComparisonRecord Record, SideBySideContinueChoice Side) pick)
    {
        _sideBySideResults = null;
        return _runner is { } runner ? ContinueFromSideBySideAsync(runner, pick.Record, pick.Side) : Task.CompletedTask;
    }

    /// <summary>
    /// Sends the comparison's continuation as the next message: on the chosen side's lane and model, or on the
    /// current ones to combine both answers. A busy runner queues it.
    /// </summary>
    private async Task ContinueFromSideBySideAsync(ConversationRunner runner, SideBySideComparisonRecord record, SideBySideContinueChoice choice)
    {
        if (!CanDeliverTo(runner) || !record.CanContinue(choice)) return;
        // Right picks the right pane, anything else the left. For Combine the pane is not used for
        // lane or model.
        var pane = choice == SideBySideContinueChoice.Right ? record.Right : record.Left;
        // A pane with no lane falls back to the current lane. The model comes from ModelDisplay
        // and may be null.
        var lane = choice == SideBySideContinueChoice.Combine ? _lane : pane.LaneName ?? _lane;
        var model = choice == SideBySideContinueChoice.Combine ? _model : pane.ModelDisplay;
        var text = record.ContinuationPrompt(choice);
        var preferences = App.Preferences.Current;
        // A direct send is tried first. A busy runner gets the text queued with no attachments. A
        // warning follows only when both fail.
        if (!runner.TrySend(text, lane, preferences.Mode, preferences.HandOffOnRefusal, model)
            && !await runner.AddQueuedPromptAsync(text, lane, preferences.Mode, preferences.HandOffOnRefusal, model, []))
        {
            AddNote("warn", "The conversation could not take the comparison's answer now. Try again once it is idle.");
            return;
        }
        // Notes are cleared and the view forced to scroll only after the message was accepted.
        _notes.Clear();
        _forceScroll = true;
        StateHasChanged();
    }

    /// <summary>
    /// Resolved on each access; null when the preview services have no such registration.
    /// </summary>
    private ITaskPreviewService? TaskPreviewService
        => PreviewServices.GetService<ITaskPreviewService>();

    private ITaskPreviewControl? TaskPreviewControl
        => PreviewServices.GetService<ITaskPreviewControl>();

    /// <summary>
    /// A scope is usable only while the page is alive, it comes from the current attach generation
    /// and task, the same runner instance is attached, the displayed session and working root
    /// match, and the draft editor belongs to the current workspace runtime scope. Switching task,
    /// reattaching or reloading the workspace breaks it.
    /// </summary>
    private bool CanUsePreview(TaskPreviewPanel.Scope scope, ConversationRunner runner)
        => !_disposed
            && scope.Generation == _attachGeneration
            && scope.TaskId == SessionId
            && ReferenceEquals(runner, _runner)
            && DisplayedTaskSession?.Id == scope.TaskId
            && string.Equals(_workingRoot, scope.WorkingRoot, StringComparison.Ordinal)
            && App.Workspace is { } workspace
            && _draftEditor?.Key.WorkspaceScope is { } scopedId
            && scopedId.Equals(workspace.RuntimeReloadScope);

    private CodingPermissionDecision ReadPreviewPermission()
        => MyAppsService.RunPermission(App);

    private async Task PreparePreviewSetupAsync(
        TaskPreviewPanel.Scope scope,
        ConversationRunner runner)
    {
        // A stale scope or an unreadable draft is reported as a changed draft.
        if (!CanUsePreview(scope, runner)
            || _draftEditor is not { } editor
            || editor.Read() is not { } snapshot)
            throw new InvalidOperationException("The draft changed. Reopen this task before preparing preview setup.");
        var prompt = CodingAppPrompts.SetupRun + "\nSet up the loopback web launch for this task's app preview.";
        // The contains check keeps repeat clicks from appending the setup prompt twice.
        if (!snapshot.Text.Contains(prompt, StringComparison.Ordinal))
        {
            // SetText returning false means the draft changed underneath, so the method throws.
            if (!editor.SetText(IdeReferenceFormatter.AppendToDraft(snapshot.Text, prompt)))
                throw new InvalidOperationException("The draft changed. Reopen this task before preparing preview setup.");
            // Revision bump and reread make the composer show the new text.
            _draftRevision++;
            ReadComposerDraft();
        }
        // Focus happens whether or not the text was added.
        await FocusComposerAsync();
    }

    private async Task AddPreviewAttachmentAsync(
        TaskPreviewPanel.Scope scope,
        ConversationRunner runner,
        ITaskPreviewService preview,
        TaskPreviewFrame frame,
        bool element,
        System.Threading.CancellationToken ct)
    {
        if (_draftEditor is not { } editor || App.Workspace is not { } workspace)
            throw new InvalidOperationException("Open the originating task before attaching this preview.");
        // The helper gets a check that holds only while the scope is current and the same editor
        // is still open.
        await TaskPreviewDraft.AddAsync(
            preview,
            App.ComposerDrafts,
            editor,
            workspace.CodingOptions.AttachmentLimits,
            frame,
            element,
            () => CanUsePreview(scope, runner) && ReferenceEquals(editor, _draftEditor),
            ct);
        // Re-checked after the await; a stale scope skips the draft reread and redraw.
        if (!CanUsePreview(scope, runner)) return;
        ReadComposerDraft();
        StateHasChanged();
    }

    private async Task AddPreviewDiagnosticAsync(
        TaskPreviewPanel.Scope scope,
        ConversationRunner runner,
        ITaskPreviewService preview,
        TaskPreviewRun run,
        long sequence,
        Func<bool> currentDiagnostic,
        System.Threading.CancellationToken ct)
    {
        if (_draftEditor is not { } editor)
            throw new InvalidOperationException("Open the originating task before adding this diagnostic.");
        // The caller's currentDiagnostic check is combined with the same scope and editor checks.
        await TaskPreviewDraft.AddDiagnosticAsync(
            preview,
            editor,
            run,
            sequence,
            () => currentDiagnostic()
                && CanUsePreview(scope, runner)
                && ReferenceEquals(editor, _draftEditor),
            ct);
        if (!CanUsePreview(scope, runner)) return;
        // This path bumps _draftRevision before rereading; the attachment path does not.
        _draftRevision++;
        ReadComposerDraft();
        StateHasChanged();
    }

    private void BeginAssistanceEdit(long revision)
    {
        _assistanceEditRevision = revision;
        _assistanceEditSession = SessionId;
    }

    /// <summary>
    /// Each lane yields a choice per model listed for it in _assistanceModels, or just its own
    /// model when none are listed, keyed lane|model: lane local with models a and b gives local|a
    /// and local|b. Session opinion models and the reviewer follow. DistinctBy keeps the first
    /// choice per key, so lane entries win.
    /// </summary>
    private IReadOnlyList<AssistanceModelChoice> AssistanceChoices
        => Lanes.SelectMany(l => (_assistanceModels.GetValueOrDefault(l.Name) ?? [l.Model])
                .Select(m => new AssistanceModelChoice($"{l.Name}|{m}", l.Provider, m, l.Name)))
            .Concat(_session?.Assistance.OpinionModels ?? Array.Empty<AssistanceModelChoice>())
            .Concat(_session?.Assistance.Reviewer is { } rev ? [rev] : Array.Empty<AssistanceModelChoice>())
            .DistinctBy(c => c.Key).ToArray();
}

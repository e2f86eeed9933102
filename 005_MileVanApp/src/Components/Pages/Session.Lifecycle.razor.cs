/*
 * Binds the Session page to one session's conversation runner and keeps the page in step with it.
 * AttachAsync loads the session record, mounts a Chat Workspace when needed, finds a runner and
 * wires runner events, composer state, cards, actions and models; Detach undoes that wiring. App,
 * runner and turn events are marshalled onto the renderer and throttled through RequestRender, and
 * the _attachGeneration counter lets a newer attach make an older, still-awaiting one stop
 * touching state. The composer, plan, queued-prompt and route-switch handlers send work through
 * the attached runner and report refusals as notes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.DependencyInjection;

using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.Coding.Web;
using SydeTor.PersonalMemory;
using SydeTor.Skills;
using System.Text.Json.Nodes;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    /// <summary>
    /// Returns the runner's saved switch receipts, plus the locally held receipt only when it
    /// belongs to this runner and its last switch turn and no saved receipt has its request id yet,
    /// so a receipt is never listed twice once saved.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<RouteSwitchReceipt> ReadRouteSwitches(ConversationRunner runner)
    {
        var durable = runner.RouteSwitches;
        if (_routeSwitchFeedback is var (owner, transient) &&
            owner == runner &&
            transient.TurnId == runner.LastRouteSwitchTurnId &&
            !durable.Any(receipt => receipt.RequestId == transient.RequestId))
        {
            return [.. durable, transient];
        }
        return durable;
    }
    /// <summary>
    /// A matching Requested or Accepted receipt blocks a repeat request for the same turn, lane,
    /// provider and model; a Failed one does not, so the user can retry.
    /// </summary>
    private bool CanRequestRouteSwitch(
        ConversationRunner runner, int generation, string turnId, CodingLane lane, string model) =>
        CanUseRoutePicker(runner, generation) &&
        runner.ActiveRouteSwitchTurnId == turnId &&
        !_routePreferenceSaves.Contains(runner.ConversationId) &&
        !_modelsLoading && !_favoriteBusy &&
        lane.Name == _lane && !string.IsNullOrWhiteSpace(model) &&
        model == _model && !_routeSwitchSubmissions.Contains(turnId) &&
        !runner.RouteSwitches.Any(receipt => receipt.TurnId == turnId &&
            receipt.LaneName == lane.Name && receipt.Provider == lane.Provider &&
            receipt.Model == model && receipt.Status is
                RouteSwitchStatus.Requested or RouteSwitchStatus.Accepted);
    private async Task SwitchCurrentRouteAsync(
        ConversationRunner runner, int generation, string turnId, CodingLane lane, string model)
    {
        // Adding the turn id makes CanRequestRouteSwitch refuse further clicks for this turn until
        // the request returns.
        if (!CanRequestRouteSwitch(runner, generation, turnId, lane, model)) return;
        _routeSwitchSubmissions.Add(turnId);
        _routeSwitchFeedback = null;
        // The "N" format gives 32 hex digits with no hyphens.
        var requestId = Guid.NewGuid().ToString("N");
        RouteSwitchReceipt receipt;
        try
        {
            // Runs the request off the renderer's synchronization context.
            receipt = await Task.Run(() => runner.RequestRouteSwitchAsync(
                turnId, requestId, lane.Name, lane.Provider, model));
        }
        catch (Exception)
        {
            // Any failure becomes a local Failed receipt, so the user still sees an outcome for
            // the click.
            receipt = new RouteSwitchReceipt(
                turnId, requestId, lane.Name, lane.Provider, model,
                RouteSwitchStatus.Failed, "The switch could not be saved.");
        }
        finally
        {
            _routeSwitchSubmissions.Remove(turnId);
        }
        RecordTransientRouteSwitchFeedback(runner, generation, receipt);
    }
    private void RecordTransientRouteSwitchFeedback(
        ConversationRunner runner, int generation, RouteSwitchReceipt receipt)
    {
        // Drops the result when the picker no longer applies to this runner and generation, or
        // when the runner has moved on to another switch turn.
        if (!CanUseRoutePicker(runner, generation) ||
            runner.LastRouteSwitchTurnId != receipt.TurnId) return;
        // A receipt the runner already saved needs no local copy, because ReadRouteSwitches shows
        // the saved one.
        if (!runner.RouteSwitches.Any(saved =>
                saved.RequestId == receipt.RequestId))
            _routeSwitchFeedback = (runner, receipt);
    }
    /// <summary>
    /// Empty when no workspace is open.
    /// </summary>
    private IReadOnlyList<CodingLane> Lanes => App.Workspace?.Lanes ?? [];

    /// <summary>Whether the context engine is on for a new side-by-side pane: off when configuration turns it off, else the app preference.</summary>
    private bool EffectiveContextEngineEnabled =>
        (App.Workspace?.CodingOptions.ContextEngine.Enabled ?? true) && App.Preferences.Current.ContextEngineEnabled;

    // Show the session's pinned model even when the open repository doesn't
    // declare it (e.g. the session's repo was since edited on disk): models that
    // were offered when the session was pinned still resolve for new turns, so
    // the header should reflect reality instead of reading as unpinned.
    private IEnumerable<string> ModelChoices =>
        _models.Prepend(_model).Where(m => m.Length > 0).Distinct(StringComparer.Ordinal);
    /// <summary>
    /// These subscriptions are made once per component instance; the session itself is attached in
    /// OnParametersSetAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        App.Changed += OnAppChanged;
        App.ComposerDrafts.Store.Changed += OnComposerDraftChanged;
        AttachActionsSubscription();
        AttachIde();
    }

    /// <summary>
    /// Attaches again only when the SessionId parameter differs, ordinally, from the attached id.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!string.Equals(_attachedSessionId, SessionId, StringComparison.Ordinal))
            await AttachAsync();
    }

    // ── session lifecycle ──

    private async Task AttachAsync(bool preserveComposer = false)
    {
        // Each await below is followed by a generation check. Example: attach 1 for session A is
        // waiting on ObserveAsync when SessionId becomes B and attach 2 starts; when attach 1
        // resumes, 1 != 2, so it returns without writing B's page state.
        var generation = ++_attachGeneration;
        var sessionId = SessionId;
        var attachedRunner = false;
        _attaching = true;
        // When the composer is preserved, the loading flag stays off.
        _loading = !preserveComposer;
        try
        {
            // Unhooks the previous runner before any per-session state is reset.
            Detach(preserveComposer);
            // A file split belongs to the conversation it was opened for; returning
            // from the tray must not discard the workbench's authored state.
            if (_attachedSessionId != sessionId)
            {
                CloseSideBySide();
                _sideBySideResults = null;
                _showChanges = false;
                _showArtifacts = false;
                _artifactPath = null;
                _editorTargets.Clear();
                _undoPrompt = null;
            }
            _attachedSessionId = sessionId;
            _notes.Clear();
            _routeSwitchFeedback = null;
            _localRuntimeStatus = null;
            _expanded.Clear();
            _openError = null;
            _observation = null;
            _observationReason = null;
            _attachFailure = null;
            _changeCount = 0;
            var session = await App.Sessions.ObserveAsync(sessionId);
            var parentId = session?.ParentSessionId;
            var parentTitle = parentId is null
                ? null
                : (await App.Sessions.ObserveAsync(parentId))?.Title;
            if (generation != _attachGeneration) return;
            _session = session;
            // A false delivery-block entry for this session is removed once the session record
            // exists; a true entry is kept.
            if (_session is not null &&
                _destinationDeliveryBlocks.TryGetValue(sessionId, out var deliveryBlocked) &&
                !deliveryBlocked)
                _destinationDeliveryBlocks.Remove(sessionId);
            _parentTitle = parentTitle;

            // Opening a session in a Chat Workspace project mounts that workspace;
            // a real project already mounted ("keep what's open") is left alone.
            if (_session is not null && App.Paths.IsChatWorkspace(_session.RepositoryRoot)
                                     && !App.HasProject && App.Workspace is null)
                await App.OpenWorkspaceAsync(_session.RepositoryRoot);
            if (generation != _attachGeneration) return;

            var workspace = App.Workspace;
            _attachedRoot = workspace?.RepositoryRoot;
            _attachedRuntimeScope = workspace?.RuntimeReloadScope;
            // A workspace opened from the sidebar before this session existed on
            // disk cannot resolve the runner. Reattach once the session is present;
            // never accept a runner for a different repository.
            var owned = App.EditorOwners.Find(sessionId) ?? App.ScheduledRuns.TryGetRunner(sessionId);
            if (owned is not null || workspace is not null && _session is not null &&
                SameRepository(_session.RepositoryRoot, workspace.RepositoryRoot))
            {
                // Re-reads the session through GetAsync now that a runner is in hand, and that
                // record replaces the observed one.
                var runner = owned ?? await App.GetRunnerAsync(sessionId);
                session = await App.Sessions.GetAsync(sessionId);
                if (generation != _attachGeneration) return;
                _session = session;
                if (runner is not null && session is not null)
                {
                    var (codingWorkspace, changesReader) =
                        await Task.Run(() => runner.ResolveWorkspaceFilesAsync());
                    if (generation != _attachGeneration || _disposed) return;
                    _workingRoot = codingWorkspace?.FullRoot;
                    var boundWorktree = codingWorkspace?.TaskWorktree;
                    // A validation callback is only made for a task worktree, and it captures that
                    // worktree.
                    _validateWorkingRoot = boundWorktree is not null
                        ? ct => runner.ValidateTaskWorkspaceAsync(boundWorktree, ct)
                        : null;
                    _changesSource = new WorkspaceChangesSource(changesReader, _workingRoot, _validateWorkingRoot);
                    _runner = runner;
                    attachedRunner = true;
                    // A preserved composer with a live draft editor keeps its binding; otherwise
                    // the draft is bound anew.
                    if (!preserveComposer || _draftEditor is null) BindComposerDraft();
                    if (workspace is not null) AttachCards(workspace);
                    // These handlers are removed in Detach, which runs at the start of each
                    // attach.
                    runner.Changed += OnRunnerChanged;
                    runner.TurnFinished += OnTurnFinished;
                    // The null-forgiving operator holds because session was checked non-null and
                    // assigned to _session just above.
                    _lane = ResolveLane(_session!.LaneName);
                    RegisterSessionBuiltInActionHost();
                    await LoadCustomCommandsAsync(_session.RepositoryRoot);
                    await LoadSessionActionsAsync(_session.RepositoryRoot);
                    SyncSessionActionRun();
                    await LoadModelsAsync();
                    _forceScroll = true;
                    TakeIdeSelection();
                    TakePendingActionPrompt();
                }
            }
        }
        catch (Exception ex) when (ex is TaskOwnedElsewhereException or TaskRecoveryRequiredException)
        {
            try
            {
                // A task owned elsewhere or needing recovery is shown as a read-only observation
                // read from disk, with the exception message as the reason.
                var observation = await Task.Run(
                    () => TaskObservation.Read(App.Paths, sessionId));
                if (generation == _attachGeneration && !_disposed)
                {
                    _observation = observation;
                    _observationReason = ex.Message;
                }
            }
            catch (Exception readEx) when (readEx is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or InvalidDataException)
            {
                // Read failures of these kinds show a fixed message, not the raw exception text.
                if (generation == _attachGeneration && !_disposed)
                    _attachFailure = "The saved task could not be read.";
            }
        }
        catch (Exception ex)
        {
            if (generation == _attachGeneration && !_disposed)
                _attachFailure = ex.Message;
        }
        finally
        {
            // Only the newest attach clears flags; an older one leaves them to the attach that
            // replaced it.
            if (generation == _attachGeneration)
            {
                // Clears a runner reference that Detach kept for a preserved composer when no
                // runner was bound this time.
                if (!attachedRunner) _runner = null;
                _loading = false;
                _attaching = false;
                // Replays an app change that OnAppChanged deferred because an attach was running.
                if (_appChangedDuringAttach)
                {
                    _appChangedDuringAttach = false;
                    OnAppChanged();
                }
            }
        }
    }

    /// <summary>
    /// With preserveComposer the draft, attachments, draft editor and runner reference survive;
    /// runner events, cards and workspace-change sources are always dropped, so the handlers are
    /// never left subscribed twice.
    /// </summary>
    private void Detach(bool preserveComposer = false)
    {
        _modelGeneration++;
        if (!preserveComposer)
        {
            _draftEditor?.Dispose();
            _draftEditor = null;
            _composerGeneration++;
            _draft = "";
            _attachments = [];
            _attachmentsBusy = false;
        }
        if (_runner is { } r)
        {
            r.Changed -= OnRunnerChanged;
            r.TurnFinished -= OnTurnFinished;
        }
        DetachCards();
        _changesSource = null;
        _workingRoot = null;
        _validateWorkingRoot = null;
        if (!preserveComposer) _runner = null;
    }

    /// <summary>
    /// Compares full paths without trailing separators and ignoring case; for example "C:\Repo\"
    /// and "c:\repo" match.
    /// </summary>
    private static bool SameRepository(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                      Path.GetFullPath(b).TrimEnd('\\', '/'),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries the preferred lane, then the app's default lane, then the workspace's default lane,
    /// matching names case-insensitively, and returns the lane's own spelling: a preferred "fast"
    /// with a lane named "Fast" returns "Fast". Falls back to the first lane, or "" when there are
    /// none.
    /// </summary>
    private string ResolveLane(string? preferred)
    {
        var lanes = Lanes;
        foreach (var candidate in new[] { preferred, App.Preferences.Current.DefaultLane, App.Workspace?.LaneOptions.DefaultLane })
        {
            if (!string.IsNullOrWhiteSpace(candidate) &&
                lanes.FirstOrDefault(l => string.Equals(l.Name, candidate, StringComparison.OrdinalIgnoreCase)) is { } hit)
                return hit.Name;
        }
        return lanes.FirstOrDefault()?.Name ?? "";
    }

    private async Task OpenSessionRepositoryAsync()
    {
        if (_session is null) return;
        _openError = null;
        _loading = true;
        // Renders the loading state before the open is awaited.
        StateHasChanged();
        string? openError = null;
        // App.LastError is used when set; otherwise the fixed message.
        if (!await App.OpenWorkspaceAsync(_session.RepositoryRoot))
            openError = App.LastError ?? "Could not open the repository.";
        // Attaches again even when opening failed, so the page reflects the actual workspace
        // state. The attach clears the error, so it is set once the attach has finished.
        _attachedSessionId = null;          // force a re-attach against the (new) workspace
        await AttachAsync();
        _openError = openError;
    }

    // ── subscriptions / callbacks ──

    private void OnAppChanged()
    {
        if (_disposed) return;
        // Work runs on the renderer's dispatcher; the disposed check is repeated because disposal
        // can happen before the queued work runs.
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;
            // An attach in progress would be overwritten, so the change is only recorded and
            // replayed by AttachAsync's finally block.
            if (_attaching) { _appChangedDuringAttach = true; return; }
            if (App.IsOpeningWorkspace) { RequestRender(); return; }   // opening in the right pane owns the page states
            // Both null also counts as the same repository.
            var sameRepository = string.Equals(
                App.Workspace?.RepositoryRoot,
                _attachedRoot,
                StringComparison.OrdinalIgnoreCase);
            var runnerChanged = _runner is not null &&
                !ReferenceEquals(App.TryGetRunner(SessionId), _runner);
            // Catches a runner that became available for this session after an attach bound none.
            var attachMissing = _runner is null &&
                (App.EditorOwners.Find(SessionId) is not null ||
                 App.ScheduledRuns.TryGetRunner(SessionId) is not null);
            if (!sameRepository || runnerChanged || attachMissing)
            {
                // Only reattaches when the attached session is still the page's parameter;
                // otherwise OnParametersSetAsync handles the new id.
                if (_attachedSessionId == SessionId)
                {
                    // An unchanged runtime reload scope keeps the composer's draft and attachments
                    // across the reattach.
                    var runtimeSwapped = App.Workspace is { } workspace &&
                        _attachedRuntimeScope is { } scope &&
                        workspace.RuntimeReloadScope == scope;
                    await AttachAsync(preserveComposer: runtimeSwapped);
                    StateHasChanged();
                }
                else
                {
                    RequestRender();
                }
                return;
            }
            RequestRender();
        });
    }

    private void OnRunnerChanged()
    {
        RequestRender();
    }

    /// <summary>Runner events are coalesced to roughly ten renders a second, so token streaming
    /// stays smooth without re-rendering the whole conversation per token. At most one renderer
    /// task exists while streaming.</summary>
    private void RequestRender()
    {
        if (_disposed) return;
        if (Interlocked.Exchange(ref _renderScheduled, 1) == 1) return;
        // Example: the last render was 40 ms ago, so wait = 100 - 40 = 60 ms; after 250 ms the
        // negative result is clamped to 0.
        var wait = (int)Math.Max(0L,
            100 - (Environment.TickCount64 - Interlocked.Read(in _lastRender)));
        _ = Task.Run(async () =>
        {
            if (wait > 0) await Task.Delay(wait);
            // The flag is cleared before the render is queued, so an event arriving during the
            // render schedules a new one rather than being lost.
            Interlocked.Exchange(ref _renderScheduled, 0);
            await InvokeAsync(() =>
            {
                // Interlocked keeps the timestamp and flag consistent between the thread-pool task
                // and the renderer.
                Interlocked.Exchange(ref _lastRender, Environment.TickCount64);
                StateHasChanged();
            });
        });
    }
    /// <summary>Shown while the reader scrolled away from the newest message.</summary>
    private bool _showJumpToLatest => _scroll is { IsFollowing: false };

    /// <summary>
    /// A no-op when the scroll helper is not rendered.
    /// </summary>
    private Task JumpToLatest() => _scroll?.ScrollToBottomAsync(force: true) ?? Task.CompletedTask;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_runner is null || _scroll is null) return;
        // Follows the bottom while a turn runs, or once after a forced request; a one-off force is
        // cleared before the await so it is not repeated.
        if (_runner.IsRunning || _forceScroll)
        {
            var wasForced = _forceScroll;
            _forceScroll = false;
            // Scroll failures are ignored.
            try { await _scroll.ScrollToBottomAsync(wasForced); } catch { }
        }
        // Focus waits until attachments are idle, delivery is not blocked and the composer exists.
        if (_focusComposerPending && !_attachmentsBusy && !DestinationDeliveryBlocked && _composer is not null)
        {
            _focusComposerPending = false;
            await FocusComposerAsync();
        }
    }

    private void OnTurnFinished(TurnResult result)
    {
        if (_disposed) return;
        _ = InvokeAsync(async () =>
        {
            // Ignored when the page has since moved to another session's runner.
            if (_disposed || _runner?.ConversationId != SessionId) return;
            // Bumping the token marks workspace-dependent views for a refresh.
            if (result.WorkspaceChanged) _refreshToken++;
            // A failed record refresh leaves lane, actions and models as they were.
            if (!await RefreshSessionRecordAsync(SessionId)) return;
            _lane = ResolveLane(_session?.LaneName);
            // An agent-authored playbook/macro is live the moment its turn has
            // landed; "Your next action" cells asked for that during this run
            // refresh with it, no app restart and no second click.
            await LoadSessionActionsAsync(_session?.RepositoryRoot ?? App.RepositoryRoot);
            App.NotifyActionsMayHaveChangedOnDisk();
            await LoadModelsAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Returns true when the record was replaced, or was left as is because the runner changed or
    /// the descriptor version is the same.
    /// </summary>
    private async Task<bool> RefreshSessionRecordAsync(string sessionId)
    {
        try
        {
            var refreshed = await App.Sessions.ObserveAsync(sessionId);
            if (_runner?.ConversationId != sessionId ||
                string.Equals(_session?.DescriptorVersion, refreshed?.DescriptorVersion,
                    StringComparison.Ordinal)) return true;
            _session = refreshed;
            return true;
        }
        // Another process may rewrite or remove metadata while the runner persists
        // its own terminal state. The live runner still owns this displayed thread.
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or
            InvalidDataException or OperationCanceledException) { return false; }
        catch (Exception ex) when (_disposed || _runner?.ConversationId != sessionId ||
            ex is not (UnauthorizedAccessException or FileNotFoundException or
                DirectoryNotFoundException))
        { return false; }
    }

    // ── composer / turns ──

    private Task OnDraftChanged(string value)
    {
        // Input is ignored while a draft editor exists but Read returns null.
        if (_disposed || _draftEditor is not null && _draftEditor.Read() is null)
            return Task.CompletedTask;
        SetComposerText(value, userEdit: true);
        // A pending goal draft mirrors the composer text.
        if (GoalDraft.Pending is not null) GoalDraft.SourceText = value;
        return Task.CompletedTask;
    }

    private async Task TogglePlanMode()
    {
        // The runner is captured so the warning is only shown if the page is still on that runner.
        var runner = _runner;
        if (runner is null) return;
        try { await runner.SetPlanModeAsync(!runner.PlanMode); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            if (ReferenceEquals(_runner, runner))
                AddNote("warn", "The plan setting could not be saved. Refresh the task and try again.");
        }
    }
    private async Task ApprovePlanAsync(string proposalId)
    {
        if (proposalId is null || _runner is not { } runner || !CanDeliverTo(runner)) return;
        var preferences = App.Preferences.Current;
        // An empty lane or model is passed as null.
        var lane = string.IsNullOrEmpty(_lane) ? null : _lane;
        if (!await runner.ApprovePlanAsync(lane, preferences.Mode,
                preferences.HandOffOnRefusal, _model.Length > 0 ? _model : null,
                proposalId))
            AddNote("warn", "The plan changed or the task is busy. Review the current proposal before approving.");
        _forceScroll = true;
    }

    private async Task StartTurnAsync(string text, string lane, IReadOnlyList<CodingAttachment> attachments)
    {
        // The captured send is disposed whether or not the turn starts.
        var draftSend = _draftEditor?.CaptureSend(text, attachments);
        try { await StartTurnAsync(_runner, text, lane, attachments, _composerGeneration,
            _draftRevision, text, draftSend); }
        finally { draftSend?.Dispose(); }
    }

    private async Task StartTurnAsync(
        ConversationRunner? runner, string text, string lane,
        IReadOnlyList<CodingAttachment> attachments, int composerGeneration,
        long draftRevision, string restoreText,
        SessionComposerDraftStore.Send? draftSend = null)
    {
        if (runner is null || !CanDeliverTo(runner)) return;
        var preferences = App.Preferences.Current;
        // The current lane, or no lane, uses the picker's model. Any other lane uses its configured
        // model, or null when no lane has that name.
        var model = lane is null || string.Equals(lane, _lane, StringComparison.OrdinalIgnoreCase)
            ? _model
            : Lanes.FirstOrDefault(l => l.Name == lane)?.Model;
        // When the runner will not start the turn now, the prompt is queued, and the queue's
        // answer decides how the composer is settled.
        if (!runner.TrySend(text, lane, preferences.Mode,
            preferences.HandOffOnRefusal, model, false, attachments))
        {
            CompleteComposerSend(await runner.AddQueuedPromptAsync(
                text, lane, preferences.Mode, preferences.HandOffOnRefusal,
                model, attachments), restoreText, attachments, composerGeneration,
                draftRevision, draftSend);
            return;
        }
        CompleteComposerSend(true, restoreText, attachments, composerGeneration,
            draftRevision, draftSend);
        // A composer reset during the send leaves the notes and scroll alone.
        if (_disposed || composerGeneration != _composerGeneration) return;
        _notes.Clear();
        _forceScroll = true;
        StateHasChanged();
    }

    /// <summary>
    /// With a draft send, the draft store holds the composer state, so it is just read back.
    /// Without one, an accepted send removes only the attachments that were submitted, by id,
    /// keeping files added meanwhile; a refused send restores the text only when the draft is empty
    /// and no edits happened since.
    /// </summary>
    private void CompleteComposerSend(bool accepted, string restoreText,
        IReadOnlyList<CodingAttachment> submitted, int generation, long draftRevision,
        SessionComposerDraftStore.Send? draftSend = null)
    {
        draftSend?.Complete(accepted);
        if (_disposed || generation != _composerGeneration) return;
        if (draftSend is not null)
        {
            ReadComposerDraft();
            if (!accepted) AddNote("warn",
                "The message was not submitted. Your composer was kept; try again after the current turn settles.");
            return;
        }
        if (accepted)
        {
            var ids = submitted.Select(file => file.Id).ToHashSet(StringComparer.Ordinal);
            SetComposerFiles(_attachments.Where(file => !ids.Contains(file.Id)).ToArray());
        }
        else
        {
            if (_draftRevision == draftRevision && _draft.Length == 0) SetComposerText(restoreText);
            AddNote("warn",
                "The message was not submitted. Your composer was kept; try again after the current turn settles.");
        }
    }

    private async Task RemoveQueued(string id)
    {
        if (_runner is not null && !await _runner.RemoveQueuedAsync(id))
            AddNote("warn", "This prompt is no longer queued. It may have started already.");
    }

    private async Task<bool> EditQueuedAsync(string id, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            AddNote("warn", "Enter a prompt before saving the edit.");
            return false;
        }
        // Without a runner the edit counts as not saved.
        var edited = _runner is not null && await _runner.UpdateQueuedAsync(id, text);
        if (!edited)
            AddNote("warn", "The queued prompt could not be changed. It may already have started; your edit remains visible.");
        return edited;
    }

    private async Task SteerQueuedAsync(string id)
    {
        // Steering needs a runner that can accept delivery; a false result means the prompt stays
        // queued.
        if (_runner is { } runner && CanDeliverTo(runner) && !await runner.SteerQueuedAsync(id))
            AddNote("warn", "The current turn ended or a correction is already pending. The prompt remains queued.");
    }

    private Task ResumeQueueAsync() =>
        _runner is { } runner && CanDeliverTo(runner)
            ? runner.ResumeQueueAsync() : Task.CompletedTask;

    private void ContinueInterruptedWork()
    {
        if (_runner is not { } runner || !CanDeliverTo(runner)) return;
        var preferences = App.Preferences.Current;
        runner.ContinueInterruptedWork(string.IsNullOrEmpty(_lane) ? null : _lane,
            preferences.Mode, preferences.HandOffOnRefusal, _model);
    }

    private void CyclePermissionMode()
    {
        // Cycles Normal, Safety, Yolo, then Normal again; any other value also goes to Normal.
        var next = App.Preferences.Current.Mode switch
        {
            CodingPermissionMode.Normal => CodingPermissionMode.Safety,
            CodingPermissionMode.Safety => CodingPermissionMode.Yolo,
            _ => CodingPermissionMode.Normal
        };
        App.Preferences.Update(p => p.SetMode(next));
    }

    private Task StopAsync()
    {
        _runner?.Cancel();
        return Task.CompletedTask;
    }

    private void OnPageKeyDown(KeyboardEventArgs e)
    {
        // Escape cancels only while a turn is running.
        if (e.Key == "Escape" && _runner is { IsRunning: true })
            _runner.Cancel();
    }

    private async Task UseExampleAsync(string text)
    {
        SetComposerText(text);
        if (_composer is not null)
        {
            // Focus failures are ignored.
            try { await _composer.FocusAsync(); } catch { /* composer may not be rendered yet */ }
        }
    }

    /// <summary>
    /// Skips the first character, whatever it is, and takes the word up to the first space, tab or
    /// newline: "/note hello" checks "note". Text must have at least one character.
    /// </summary>
    private static bool IsVaultCommand(string text)
    {
        var index = text.IndexOfAny([' ', '\t', '\n']);
        return VaultCommands.Contains(index < 0 ? text[1..] : text[1..index]);
    }
}

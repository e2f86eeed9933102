/*
 * Runs the composer side of a coding session: it sends drafts with reviewed context sources,
 * routes messages to a goal's inbox and resumes goals waiting for a reply, manages pinned models,
 * takes selections from the IDE, builds the slash-command list, and decides which workspace panels
 * appear. Most work awaits something off the UI thread and then re-checks `_disposed`,
 * `SessionId`, `_composerGeneration` or the captured mailbox and runner before touching the UI, so
 * results for a session the user has left are dropped. Sends run only while `CanDeliverTo` holds.
 * `BeginDestinationSave` and `ChangeStartingRouteAsync` register per-session entries that switch
 * that check off while they run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileVan.App.Components.Chat;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Models;
using MileVan.Hosting.Projects;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Processes;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Runtime;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Prompting;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.LlmRouting;


namespace MileVan.App.Components.Pages;

/// <summary>
/// The coding conversation: transcript, tool cards, permission prompts, and
/// a composer — over a hosted worktree run. This is a presentation layer
/// only; every behavior lives in the reusable shell / hosting / coding
/// layers below it.
/// </summary>
public partial class Session : ComponentBase, IDisposable
{
    /// <summary>
    /// Sends text together with a reviewed context selection. It checks that the task is idle and
    /// deliverable, that the selection still matches both this text and the composer draft, and
    /// that any leading prefix is a file mention. Only then does it capture the draft, begin a
    /// submission for the task, send, and finish the submission.
    /// </summary>
    private async Task SendWithChosenContextAsync(
        ConversationRunner runner,
        string text,
        ContextInspectorSelection selection)
    {
        var taskId = selection.Draft.TaskId;
        // A submission already running for this task makes the call return silently, so a second
        // click cannot send twice.
        if (App.ContextChoices.IsSubmitting(taskId)) return;
        if (runner is null || !CanDeliverTo(runner) || runner.IsRunning)
        {
            AddNote("warn", "Send this draft with its source choices directly when the task is idle.");
            return;
        }

        // The source is captured here so that later `IsCurrentContextSource` checks can detect a
        // switch that happens during an await.
        var source = _contextSource;
        // The selection must match the text being sent and also `_draft`, so an edit made after
        // the review forces the user to review again.
        if (source is null || !IsCurrentContextSource(source) ||
            selection.RequiresReview || !CanChooseContext(text) ||
            !selection.Matches(source, text) ||
            !selection.Matches(source, _draft))
        {
            AddNote("warn", "Open Context and review the source choices before sending. Your draft was kept.");
            return;
        }
        // A non-null directive means the message starts with a prefix that could name a lane, goal
        // or provider rather than a file.
        var leadingDirective = LeadingDirective(text.Trim());
        if (leadingDirective is not null)
        {
            // The prefix is accepted only when it names a File or Folder source in the reviewed
            // draft. Anything else is reported as an unknown lane.
            if (!IsLeadingFileMention(text, selection.Draft))
            {
                AddNote("warn", $"No lane named '{leadingDirective}'. Use /lanes to list them.");
                return;
            }
            IReadOnlyList<GoalContact> contacts;
            var mailbox = App.GoalMailbox;
            // The mailbox is captured so that the identity check after the await can reject
            // results from a mailbox that was replaced meanwhile.
            try { contacts = await Task.Run(() => mailbox.ListAsync()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The note is shown only if the same source is still displayed; otherwise it would
                // refer to a view the user has left.
                if (IsCurrentContextSource(source))
                    AddNote("warn", "The prefix could not be checked. Your draft was kept.");
                return;
            }
            // After the await, any change to the runner, source, mailbox, pending selection or
            // draft drops the send without a note.
            if (!CanDeliverTo(runner) || !IsCurrentContextSource(source) || !ReferenceEquals(mailbox, App.GoalMailbox) ||
                !ReferenceEquals(NextMessageContext, selection) || !selection.Matches(source, _draft))
                return;
            // Resolves the prefix against the goal contacts, the lane names and whether files are
            // attached. Only a result that may be a file reference lets the send continue.
            if (!GoalMessageRouting.Resolve(text.Trim(), contacts, Lanes.Select(lane => lane.Name), _attachments.Count > 0).MayBeFileReference)
            {
                AddNote("warn", "This prefix selects a goal or provider. Clear the source choices or edit the message to send it.");
                return;
            }
        }
        // Takes one copy of the attachments so the captured draft and the runner receive the same
        // set.
        var attachments = _attachments.ToArray();
        // A null capture, which includes the case of no draft editor, stops the send with a note.
        // The `using` disposes the capture on every exit from this point on.
        using var draftSend = _draftEditor?.CaptureSend(_draft, attachments);
        if (draftSend is null)
        {
            AddNote("warn", "The draft changed. Reopen the task before sending.");
            return;
        }
        // Preferences and the composer generation are read before the await, so the send uses the
        // settings that were in effect when it started.
        var settings = App.Preferences.Current;
        var generation = _composerGeneration;
        // If the submission cannot begin, the captured send is completed as not accepted and no
        // note is shown.
        if (!App.ContextChoices.TryBeginSubmission(taskId, selection))
        {
            draftSend.Complete(false);
            return;
        }
        bool accepted = false;
        try
        {
            // An empty lane is passed as null.
            accepted = await runner.TrySendWithContextAsync(
                selection.Draft,
                selection.ExcludedKeys,
                text,
                string.IsNullOrEmpty(_lane) ? null : _lane,
                settings.Mode,
                settings.HandOffOnRefusal,
                _model,
                attachments);
        }
        finally
        {
            // Runs in `finally` so the submission begun above is always finished, with `accepted`
            // still false if the send throws.
            App.ContextChoices.FinishSubmission(taskId, selection, accepted);
        }
        // The capture is completed only after a normal return; if the send throws, it is just
        // disposed.
        draftSend.Complete(accepted);
        // A different generation means the composer was reset while the send ran, so it is no
        // longer the one being shown and the UI is left alone.
        if (_disposed || generation != _composerGeneration) return;
        ReadComposerDraft();
        if (!accepted)
            AddNote("warn", "Open Context and review the source choices before sending. Your draft was kept.");
        else
        {
            // On success, the warnings are cleared and the transcript is forced to scroll.
            _notes.Clear();
            _forceScroll = true;
        }
    }

    /// <summary>
    /// Normalises the leading reference before comparing: backslashes become forward slashes and a
    /// leading "./" is removed. For example, `.\src\App.cs` becomes `src/App.cs`, which matches a
    /// keyed File source labelled `SRC/app.cs` because the comparison ignores case.
    /// </summary>
    private static bool IsLeadingFileMention(string text, ContextDraftView draft)
    {
        var reference = FileMentions.LeadingReference(text.Trim());
        if (reference is null || reference.Length == 0) return false;
        var path = reference.Replace('\\', '/');
        if (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
        return draft.Sources.Any(source => source.Key is not null &&
            source.Kind is "File" or "Folder" &&
            string.Equals(source.Label, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the runner's context draft for this text on the thread pool. Read failures (I/O,
    /// access or invalid-operation errors) count as "not a file mention".
    /// </summary>
    private async Task<bool> IsLeadingFileMentionAsync(ConversationRunner runner, string text)
    {
        try
        {
            var draft = await Task.Run(() => runner.ReadContextDraftAsync(text));
            return IsLeadingFileMention(text, draft);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The current lane/model pair marked Favorite, or null before a
    /// model has been chosen.</summary>
    private ModelFavorite? CurrentModelFavorite
    {
        // The lane must match `_lane` exactly. From the split model selection only `parts.Model`
        // is kept, so the favorite records the provider, that model and the lane name.
        get
        {
            var lane = Lanes.FirstOrDefault(l => l.Name == _lane);
            if (lane is null || string.IsNullOrWhiteSpace(_model)) return null;
            var parts = ModelReasoningSelection.Split(_model);
            return new ModelFavorite(lane.Provider, parts.Model, lane.Name);
        }
    }

    /// <summary>
    /// A favorite counts as available only while a lane with both the same name and the same
    /// provider exists.
    /// </summary>
    private bool FavoriteAvailable(ModelFavorite favorite) =>
        Lanes.Any(l => l.Name == favorite.RouteName && l.Provider == favorite.Provider);

    /// <summary>
    /// Reads the pinned models on the thread pool, treating null as an empty list. A disposed page
    /// keeps its old state. On failure the previous list stays and only the error text is set.
    /// </summary>
    private async Task LoadModelFavoritesAsync()
    {
        try
        {
            var favorites = await Task.Run(() =>
                App.Preferences.Current.FavoriteModels?.ToArray() ?? []);
            if (_disposed) return;
            _modelFavorites = favorites;
            _favoriteError = null;
        }
        catch (Exception)
        {
            _favoriteError = "Pinned models could not be loaded. Reopen to retry.";
        }
    }

    /// <summary>
    /// Saves the pin change first and then reloads, so the list shows what was stored. If the save
    /// throws, the reload is skipped.
    /// </summary>
    private async Task ChangeModelFavoriteAsync(ModelFavoriteChange change)
    {
        await Task.Run(() => App.Preferences.SetModelFavorite(change.Favorite, change.Pinned));
        await LoadModelFavoritesAsync();
    }

    /// <summary>
    /// Throws when the favorite's lane or provider is gone. Each await that reports false, or a
    /// change of session, stops the sequence. `_lane` changes and models reload only after both the
    /// save and the record refresh succeed. `_favoriteBusy` is cleared in `finally`.
    /// </summary>
    private async Task SelectModelFavoriteAsync(ModelFavorite favorite, long observedRevision)
    {
        if (!FavoriteAvailable(favorite))
            throw new InvalidOperationException("This provider is unavailable.");
        var sessionId = SessionId;
        _favoriteBusy = true;
        try
        {
            if (!await SaveStartingChoiceAsync(
                sessionId, favorite.RouteName, favorite.Model, observedRevision)) return;
            if (_disposed || SessionId != sessionId) return;
            if (!await RefreshSessionRecordAsync(sessionId)) return;
            _lane = favorite.RouteName;
            await LoadModelsAsync();
        }
        finally
        {
            _favoriteBusy = false;
        }
    }

    /// <summary>
    /// Keyed by "session:" plus the session id, the same key `RetryGoalMessageAsync` uses.
    /// </summary>
    private GoalInboxDraft GoalDraft => GoalInboxDraft.For(App.GoalMailbox, "session:" + SessionId);

    /// <summary>
    /// The inbox is used while the goal is unfinished, in every send mode except "steer".
    /// </summary>
    private bool UsesGoalInbox => _runner?.HasUnfinishedGoal == true && _sendMode != "steer";

    /// <summary>
    /// True only when the runner is idle, not in plan mode, and its goal is waiting for the user.
    /// </summary>
    private bool WaitingForGoalInput =>
        _runner is { IsRunning: false, PlanMode: false, Goal.Status: SydeTor.Agent.Continual.ContinualObjectiveStatus.WaitingForUser };

    /// <summary>
    /// Returns true when it dealt with the text, whether by saving it, refusing it or warning.
    /// Returns false to let the caller start an ordinary turn. Text starting with '@', or any text
    /// while the inbox is in use, is handled here.
    /// </summary>
    private async Task<bool> TrySendGoalMessageAsync(
        string text,
        IReadOnlyList<CodingAttachment> attachments,
        SessionComposerDraftStore.Send? draftSend,
        Func<Task<bool>> isLeadingFile)
    {
        if (!text.StartsWith('@') && !UsesGoalInbox)
        {
            // In steer mode, an unfinished goal whose runner is idle is not interrupted. The draft
            // is kept, and true is returned so no ordinary turn starts.
            if (_runner?.HasUnfinishedGoal == true && _runner.IsRunning is false && _sendMode == "steer")
            {
                draftSend?.Complete(false);
                AddNote("warn", "This goal is paused. Send to its inbox, or explicitly resume it before interrupting active work. Your draft was kept.");
                return true;
            }
            return false;
        }
        // While a goal message is being prepared or sent, a second send is refused and reported as
        // handled, so it cannot fall through to an ordinary turn.
        if (_goalMessagePreparing || GoalDraft.IsSending)
        {
            draftSend?.Complete(false);
            return true;
        }
        var generation = _composerGeneration;
        _goalMessagePreparing = true;
        var conversation = SessionId;
        var mailbox = App.GoalMailbox;
        var draft = GoalDraft;
        // The goal id is passed only when the inbox is in use; for an '@' message sent outside
        // goal mode it is null. Attachments and lane names are copied into arrays.
        var scope = new GoalInboxSendScope(conversation, mailbox, draft, UsesGoalInbox ? _runner?.Goal?.Id : null,
            UsesGoalInbox, _draft, _goalMessageKind, attachments.ToArray(), Lanes.Select(lane => lane.Name).ToArray(), draftSend);
        try
        {
            var result = await scope.SendAsync(text, isLeadingFile);
            if (!result.Handled) return false;
            // Without a saved message, the capture is completed here unless the draft already owns
            // this send.
            if (result.Saved is null && !scope.Draft.OwnsComposerSend(draftSend)) draftSend?.Complete(false);
            // Stale results still return true, because the text was handled even though nothing is
            // shown.
            if (_disposed || generation != _composerGeneration ||
                !scope.IsCurrent(SessionId, App.GoalMailbox)) return true;
            var saved = result.Saved;
            if (saved is null) AddNote("warn", result.Warning ?? "The message was not saved. Your draft was kept.");
            else { ReadComposerDraft(); RecordSavedGoalMessageAndResumeIfWaiting(saved); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // On a file or data failure, the capture is completed only when the draft holds no
            // pending send.
            if (scope.Draft.Pending is null) draftSend?.Complete(false);
            if (_disposed || generation != _composerGeneration ||
                !scope.IsCurrent(SessionId, App.GoalMailbox)) return true;
            AddNote("warn", "The files could not be saved to this goal's inbox. Reattach regular files from this Code profile, or check Settings → Attachments. Your text and files were kept.");
            return true;
        }
        catch (Exception)
        {
            if (_disposed || generation != _composerGeneration || !scope.IsCurrent(SessionId, App.GoalMailbox)) return true;
            AddNote("warn", "The agent inbox is unavailable. Your draft was kept and no ordinary turn was started. Try again or open Agent inbox.");
            return true;
        }
        finally { _goalMessagePreparing = false; }
    }

    /// <summary>
    /// Does nothing while a destination save blocks delivery. After the retry, the result is
    /// ignored if the generation, session or mailbox changed.
    /// </summary>
    private async Task RetryGoalMessageAsync()
    {
        if (DestinationDeliveryBlocked)
            return;
        var conversation = SessionId;
        var mailbox = App.GoalMailbox;
        var draft = GoalInboxDraft.For(mailbox, "session:" + conversation);
        var generation = _composerGeneration;
        var saved = await draft.RetryAsync(mailbox);
        if (_disposed || generation != _composerGeneration || SessionId != conversation ||
            !ReferenceEquals(mailbox, App.GoalMailbox)) return;
        if (saved is null) AddNote("warn", draft.Error ?? "The message was not confirmed. Your draft was kept.");
        else { ReadComposerDraft(); RecordSavedGoalMessageAndResumeIfWaiting(saved); }
    }

    /// <summary>
    /// Chooses one of three notes. If the goal is waiting for this reply, it resumes with the
    /// current lane, model and settings. If the same goal is paused, it says so. Otherwise it
    /// reports the inbox state.
    /// </summary>
    private void RecordSavedGoalMessageAndResumeIfWaiting(GoalInboxMessage saved)
    {
        _forceScroll = true;
        var preview = FormatGoalMessagePreview(saved.Text);
        if (WaitingForGoalInput && _runner is { } runner
            && runner.Goal is { } goal && goal.Id == saved.GoalId
            && !DestinationDeliveryBlocked)
        {
            var settings = App.Preferences.Current;
            var lane = string.IsNullOrEmpty(_lane) ? null : _lane;
            // An empty model is passed as null so that no model is forced.
            var model = _model.Length > 0 ? _model : null;
            if (runner.ResumeGoal(lane, settings.Mode, settings.HandOffOnRefusal, model))
            {
                AddNote("info", $"Reply sent — resuming this goal now: \"{preview}\"",
                    "Your reply was saved to the agent inbox and the worker is continuing now.");
                return;
            }
            AddNote("warn", $"Reply saved, but this goal could not resume automatically: \"{preview}\"",
                runner.GoalStatusText);
            return;
        }
        if (_runner?.Goal is { } pausedGoal && pausedGoal.Id == saved.GoalId &&
            pausedGoal.Status == SydeTor.Agent.Continual.ContinualObjectiveStatus.Paused)
        {
            AddNote("info", $"Message saved (goal is paused — click Resume when ready): \"{preview}\"",
                "Open Agent inbox for replies and current status.");
            return;
        }
        AddNote("info", $"Message saved in the agent inbox · {saved.State}: \"{preview}\"",
            "Open Agent inbox for replies and current status.");
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and caps the preview at 140 characters. For
    /// example, a 200-character message becomes its first 137 characters plus "…", 138 characters
    /// in all. Blank text means only files were sent.
    /// </summary>
    private static string FormatGoalMessagePreview(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "(attachment)";

        var collapsed = string.Join(' ', text.Trim()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= 140 ? collapsed : collapsed[..137] + "…";
    }


    [Inject] private IdeIntegration Ide { get; set; } = default!;

    /// <summary>Local-file references named by this call, cached against its
    /// input and result size so the same call renders the same cards.</summary>
    private IReadOnlyList<EditorTarget> EditorTargets(ToolCallEntry tool)
    {
        // A call still in progress shows no cards, and no cache entry is written for it.
        if (tool.State == ToolCallState.InProgress)
            return [];
        // The cached list is reused while the input length, result length (-1 when there is no
        // result) and state are unchanged; any difference extracts the targets again.
        var fingerprint = HashCode.Combine(tool.InputJson.Length, tool.Result?.Length ?? -1, tool.State);
        if (_editorTargets.TryGetValue(tool.Id, out var cached) && cached.Revision == fingerprint)
            return cached.Targets;
        var targets = ToolFileReferences.Extract(tool.InputJson, tool.Result);
        _editorTargets[tool.Id] = (fingerprint, targets);
        return targets;
    }

    /// <summary>
    /// The `_ideAttached` flag keeps the handler from being added twice, or removed when it was
    /// never added.
    /// </summary>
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

    /// <summary>
    /// The event is filtered by exact session id and marshalled through `InvokeAsync`. Disposal and
    /// `_attaching` are checked again once on the renderer's context.
    /// </summary>
    private void OnIdeSelectionRouted(string sessionId)
    {
        if (_disposed || !string.Equals(sessionId, SessionId, StringComparison.Ordinal)) return;
        InvokeAsync(async () =>
        {
            if (_disposed || _attaching) return;
            if (TakeIdeSelection())
            {
                StateHasChanged();
                await FocusComposerAsync();
            }
        });
    }

    /// <summary>Moves the IDE's pending selection into the draft, if any.
    /// Returns whether anything was delivered.</summary>
    private bool TakeIdeSelection()
    {
        // With no runner, or nothing pending for this session, the draft is left unchanged.
        if (_runner is null) return false;
        var formatted = Ide.TakePending(SessionId);
        if (formatted is null) return false;
        SetComposerText(IdeReferenceFormatter.AppendToDraft(_draft, formatted));
        return true;
    }

    private async Task FocusComposerAsync()
    {
        // Only JavaScript interop and invalid-operation failures are swallowed; any other
        // exception propagates.
        try { if (_composer is not null) await _composer.FocusAsync(); }
        catch (Exception ex) when (ex is Microsoft.JSInterop.JSException or InvalidOperationException)
        {
            /* runtime slow to report it connected */
        }
    }

    /// <summary>
    /// The indicator shows for an empty transcript, or when the last entry is not a streaming
    /// reply, a running tool or a pending permission. A finished tool as the last entry therefore
    /// still shows it.
    /// </summary>
    private static bool ShowWorkingIndicator(IReadOnlyList<TranscriptEntry> entries)
    {
        var show = entries.Count == 0;
        if (!show)
        {
            show = true;
            switch (entries[entries.Count - 1])
            {
                case AssistantEntry a when a.IsStreaming:
                case ToolCallEntry t when t.State == ToolCallState.InProgress:
                case PermissionEntry p when p.IsPending:
                    show = false;
                    break;
            }
        }

        return show;
    }

    /// <summary>Built-ins followed by whatever the shelves and plugins added
    /// — rebuilt once when those load, never per keystroke.</summary>
    private IReadOnlyList<SlashCommand> SlashCommands => _slashCommands;

    /// <summary>
    /// The built-in names are passed to discovery. A read failure is logged and leaves no custom
    /// commands. The list is rebuilt in either case.
    /// </summary>
    private async Task LoadCustomCommandsAsync(string? repositoryRoot)
    {
        var dataRoot = App.Paths.RootDirectory;
        var names = BuiltInSlashCommands.Select(c => c.Name).ToArray();
        try
        {
            _customCommands = await Task.Run(() =>
                CustomCommandCatalog.Discover(repositoryRoot, dataRoot, names));
        }
        catch (Exception ex)
        {
            _customCommands = [];
            DesktopHost.LogToFile("Could not read custom commands: " + ex.Message);
        }
        RebuildSlashCommandList();
    }

    /// <summary>A typed /name turn expanded into the prompt to send, or null
    /// when it is not a disk-defined command.</summary>
    private string? ExpandCustomCommand(string text)
    {
        // Returns null both when the text is not a command invocation and when no discovered
        // command has that name.
        if (!CustomCommandCatalog.TryParseInvocation(text, out var name, out var arguments)) return null;
        var command = CustomCommandCatalog.Find(_customCommands, name);
        return command is null ? null : CustomCommandExpander.Expand(command, arguments);
    }

    /// <summary>
    /// With no picker, an already completed task is returned so callers can always await.
    /// </summary>
    private Task OpenRuntimeModelChoicesAsync() =>
        _runtimeModelPicker?.OpenAsync() ?? Task.CompletedTask;

    /// <summary>The live-app preview is offered only for real task worktrees,
    /// once that worktree exists. Chat has no codebase to preview, and a
    /// registered project must never be shown at its original folder.</summary>
    private bool CanShowPreview =>
        DisplayedTaskSession is { } info &&
        !App.Paths.IsChatWorkspace(info.RepositoryRoot) &&
        _workingRoot is not null &&
        TaskPreviewService is not null;

    /// <summary>Commands need a real task session: live panes exist only after
    /// the runner opens the session's worktree. Ordinary chat stays clean.</summary>
    private bool CanShowCommands =>
        DisplayedTaskSession is not null &&
        _runner?.CommandControl is not null;

    /// <summary>
    /// Project commands appear only when the runner's command control implements the
    /// project-command interface.
    /// </summary>
    private bool CanShowProjectCommands => DisplayedTaskSession is not null &&
        _runner?.CommandControl is ITaskProjectCommandControl;

    /// <summary>The embedded debug terminal belongs to a task worktree and
    /// operating system. Ordinary chat and unsupported OSes do not surface it.</summary>
    private bool CanShowTerminal => DisplayedTaskSession is not null &&
        _runner?.CommandControl is ITaskTerminalControl &&
        WindowsPseudoConsole.IsSupported;

    /// <summary>The footer shortcut appears only after a task turn has
    /// produced known work that has not already been reviewed or undone.</summary>
    private bool HasPostWorkChanges
    {
        get
        {
            // Copied once so every check below uses the same runner.
            var runner = _runner;
            if (runner is null || runner.IsRunning) return false;
            // With no counted changes and no live files, only a turn-changes entry that has not
            // been undone counts as work to review.
            if (_changeCount <= 0 && runner.LiveFiles.Count <= 0)
                return runner.Entries.Any(entry =>
                    entry is TurnChangesEntry turn && !turn.Undone);
            return true;
        }
    }

    private bool ShowWorkspaceRail => !_showArtifacts && !_showChanges && !_railHidden;

    private bool MemoryGloballyOff =>
        !App.Preferences.Current.PersonalMemoryEnabled || !App.MemoryOptions.Enabled;

    /// <summary>
    /// While a review panel is open, the button closes every review and shows the rail. Otherwise
    /// it flips the rail's hidden state.
    /// </summary>
    private void ToggleWorkspaceRail()
    {
        // Reviews own the right side while open.
        if (_showArtifacts || _showChanges)
        {
            _showArtifacts = false;
            _showChanges = false;
            _railHidden = false;
            return;
        }
        _railHidden = !_railHidden;
    }

    private void HideWorkspaceRail()
    {
        _railHidden = true;
    }

    /// <summary>Called by the chat header button: close an open preview or
    /// open a ready one without making the chat component inspect panel state.</summary>
    private async Task TogglePreviewFromHostAsync()
    {
        // With no panel rendered, this does nothing.
        if (_previewPanel is not null)
            await _previewPanel.ToggleOpenAsync();
    }

    /// <summary>Called by panel close, own button, or refresh recovery.</summary>
    private void OnPreviewOpenChanged(bool open)
    {
        // The panel owns its image alone; no other workspace surface changes.
    }

    /// <summary>Called by the chat header quick button.</summary>
    private void ToggleProjectCommandsFromHost() =>
        _commandStrip?.ToggleProjectCommandsFromHost();

    /// <summary>Called by compact header suggestions.</summary>
    private void OpenProjectCommandsFromHost() =>
        _commandStrip?.OpenProjectCommandsFromHost();

    private void ToggleCommandsFromHost() => _commandStrip?.ToggleCommandFromHost();

    private void ToggleTerminalFromHost() => _commandStrip?.ToggleTerminalFromHost();

    private void OnCommandStripStateChanged()
    {
    }

    private void OnAttachmentsBusyChanged(bool busy)
    {
        // Focus is requested only on the busy-to-idle transition, not on every change.
        var finished = _attachmentsBusy && !busy;
        _attachmentsBusy = busy;
        if (finished) _focusComposerPending = true;
    }

    /// <summary>
    /// Returns the last path segment, normalised to forward slashes. For example, `C:\a\b.txt`
    /// gives `b.txt`. A path ending in a slash, or one with no slash, is returned whole.
    /// </summary>
    private static string ShortFileName(string path)
    {
        var normalized = path.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        if (slash < 0 || slash >= normalized.Length - 1) return normalized;
        return normalized[(slash + 1)..];
    }

    /// <summary>
    /// Any entry for the session blocks delivery, whether its value is true or false.
    /// </summary>
    private bool DestinationDeliveryBlocked => _destinationDeliveryBlocks.ContainsKey(SessionId);

    private bool ComparisonInProgress =>
        _activeComparisons.Contains(SessionId) || _sideBySide?.IsRunning == true;

    /// <summary>
    /// A session is shown only when both the runner and the loaded record belong to the current
    /// `SessionId`.
    /// </summary>
    private MileVan.Hosting.WorkspaceSessionInfo? DisplayedTaskSession =>
        _runner?.ConversationId == SessionId && _session?.Id == SessionId
            ? _session
            : null;

    /// <summary>
    /// Returns null unless the shown session is idle, no comparison is running, and no block
    /// already exists for it. `TryAdd` allows one save at a time. The callback removes the block
    /// when the save is confirmed, and otherwise keeps it with value false, so delivery stays
    /// blocked.
    /// </summary>
    private Action<bool>? BeginDestinationSave(string sessionId)
    {
        if (_disposed || DisplayedTaskSession?.Id != sessionId ||
            _runner is not { IsRunning: false } || ComparisonInProgress ||
            !_destinationDeliveryBlocks.TryAdd(sessionId, true)) return null;
        StateHasChanged();
        return confirmed =>
        {
            if (confirmed) _destinationDeliveryBlocks.Remove(sessionId);
            else _destinationDeliveryBlocks[sessionId] = false;
            // The page re-renders only if it still shows the same session.
            if (!_disposed && SessionId == sessionId) StateHasChanged();
        };
    }

    /// <summary>
    /// Delivery needs the page to be live and the session to have no destination block and no route
    /// save in progress. The runner must also be the current one and belong to this session.
    /// </summary>
    private bool CanDeliverTo(ConversationRunner runner) =>
        !_disposed && !DestinationDeliveryBlocked && !_routePreferenceSaves.Contains(SessionId) && runner is not null &&
        ReferenceEquals(runner, _runner) && runner.ConversationId == SessionId;

    /// <summary>
    /// The generation ties a picker to the attach that created it, so a picker from an earlier
    /// attach is refused.
    /// </summary>
    private bool CanUseRoutePicker(ConversationRunner runner, int generation) =>
        generation == _attachGeneration && CanDeliverTo(runner);

    private async Task ChangeStartingRouteAsync(
        ConversationRunner runner, int generation, Func<Task> change)
    {
        // Adding the session to `_routePreferenceSaves` blocks sends and any second route change
        // until the `finally` removes it, even if the change throws.
        if (!CanUseRoutePicker(runner, generation) || !_routePreferenceSaves.Add(runner.ConversationId))
            return;
        try { await change(); }
        finally { _routePreferenceSaves.Remove(runner.ConversationId); }
    }
}

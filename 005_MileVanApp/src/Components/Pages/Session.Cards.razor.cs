/*
 * Drives the session page's interactive cards and composer. It offers review model choices per
 * lane from each lane's loaded catalog, tracks per-tool-call progress pushed by a broker and
 * ticked by a one-second clock, and turns permission, question and recovery cards into calls on
 * the conversation runner. It also keeps the composer text and attachments in step with a
 * per-session draft store. AttachCards must run before progress appears, and DetachCards clears
 * the shared step caches. BindComposerDraft must open an editor before composer edits are
 * persisted rather than only held in fields.
 */
using SydeTor.Abstractions.Collaboration;
using SydeTor.Coding;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Chat.Components;
using MileVan.App.Components.Chat;
using MileVan.App.Services;
using SydeTor.Skills.Models;
using MileVan.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.LlmRouting;
using System.Collections.Concurrent;

namespace MileVan.App.Components.Pages;

public partial class Session : IDisposable
{
    /// <summary>
    /// Each choice key is lane name, a bar and a model, so lane "a" with catalog models m1 and m2
    /// yields "a|m1" and "a|m2". A lane without a loaded catalog offers only its configured model.
    /// Native lanes appear only when the orchestrator would admit them as reviewers under the
    /// current permission mode.
    /// </summary>
    IReadOnlyList<AssistanceModelChoice> ReviewAssistanceChoices
    {
        get
        {
            var workspace = App.Workspace;
            if (workspace is null) return [];
            // Lane runners are resolved from a fresh scope on every read. Native agent options
            // come from the root provider and default to an empty instance when not registered.
            using var scope = workspace.Services.CreateScope();
            var runners = scope.ServiceProvider.GetServices<SydeTor.Coding.Routing.INativeLaneRunner>().ToArray();
            var nativeOptions = workspace.Services.GetService<IOptions<CodingOptions>>()?.Value.NativeAgents ?? new();
            var policy = new CodingPermissionPolicy { Mode = App.Preferences.Current.Mode };
            return Lanes
                .Where(lane => !lane.IsNative || CodingTurnOrchestrator.CanAdmitReviewer(lane, runners, nativeOptions, policy: policy))
                .SelectMany(l => (_assistanceModels.GetValueOrDefault(l.Name) ?? [l.Model])
                    .Select(m => new AssistanceModelChoice(l.Name + "|" + m, l.Provider, m, l.Name)))
                .DistinctBy(c => c.Key).ToArray();
        }
    }

    /// <summary>
    /// Queries every lane's catalog at once, with a ten-second timeout each, and runs the catalog
    /// call through Task.Run. Any exception or an empty catalog falls back to the lane's configured
    /// model, so a lane always ends up with at least one choice.
    /// </summary>
    async Task LoadAssistanceChoicesAsync()
    {
        var host = App.Workspace;
        if (host is null) return;
        var sessionId = SessionId;
        // Lanes is copied first so the concurrent lambdas work from a fixed set.
        await Task.WhenAll(Lanes.ToArray().Select(async lane =>
        {
            IReadOnlyList<string> models;
            try
            {
                using var scope = host.Services.CreateScope();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var catalog = await Task.Run(() => scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetCatalogAsync(lane, timeout.Token));
                models = catalog.Models.Count > 0 ? catalog.Models : [lane.Model];
            }
            catch (Exception) { models = [lane.Model]; }
            // The session id is checked before and again inside InvokeAsync, because the page can
            // be disposed or switched to another session while the catalog call or the dispatch is
            // pending. Either way a stale result is dropped instead of landing in the wrong
            // session.
            if (_disposed || SessionId != sessionId) return;
            await InvokeAsync(() =>
            {
                if (_disposed || SessionId != sessionId) return;
                _assistanceModels[lane.Name] = models; StateHasChanged();
            });
        }));
    }
    /// <summary>
    /// Refuses while a turn runs, when no session is loaded, or when the session changed after
    /// editing began. It passes the revision captured at that point and then reloads the session
    /// record so the page shows what was stored.
    /// </summary>
    async Task SaveAssistanceAsync(TurnAssistanceOptions options)
    {
        if (_runner.IsRunning || _session is null || SessionId != _assistanceEditSession)
            throw new InvalidOperationException("Wait for the current request to finish before changing these options.");
        var id = SessionId;
        await (App.Sessions ?? throw new InvalidOperationException("No conversation is selected.")).SetAssistanceAsync(id, options, _assistanceEditRevision);
        await RefreshSessionRecordAsync(id);
    }

    void AttachCards(WorkspaceHost workspace)
    {
        // Detaching first prevents a second subscription and leaves no earlier timer alive when
        // the page reattaches.
        DetachCards();
        // Without a broker the agent still runs; it just has no progress bar or per-step stop.
        _progressBroker = workspace.Services.GetService<IAgentToolProgressBroker>();
        if (_progressBroker is not null) _progressBroker.Updated += OnStepProgress;
        // Elapsed time is a clock, not progress events: it advances between updates from a one-second timer.
        _stepClock = new System.Threading.Timer(RefreshMessage, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    void DetachCards()
    {
        if (_progressBroker is not null) _progressBroker.Updated -= OnStepProgress;
        _progressBroker = null;
        _stepClock?.Dispose();
        _stepClock = null;
        _stepProgress.Clear();
        _stepStarted.Clear();
        // The set is cleared under the same lock its readers take.
        lock (_permissionChangeRequested) _permissionChangeRequested.Clear();
    }
    /// <summary>
    /// The first update for a tool call creates its entry. Later updates overwrite status and
    /// fraction but leave the cancel flag as it is.
    /// </summary>
    void OnStepProgress(ToolProgressUpdate update)
    {
        var entry = _stepProgress.GetOrAdd(update.ToolCallId, _ => new());
        entry.Status = update.Status;
        entry.Fraction = update.Fraction;
        RequestRender();
    }
    /// <summary>
    /// Called while rendering. When a call is no longer running, its cached progress and start time
    /// are pruned here, so the caches shrink lazily as cards re-render. Progress is keyed by
    /// ToolCallId, while the start time is keyed by Id.
    /// </summary>
    string StepStatus(ToolCallEntry tool)
    {
        if (tool.State != ToolCallState.Running)
        {
            _stepProgress.TryRemove(tool.ToolCallId, out _);
            _stepStarted.TryRemove(tool.Id, out _);
            return null;
        }
        return _stepProgress.TryGetValue(tool.ToolCallId, out var entry) && !string.IsNullOrWhiteSpace(entry.Status)
            ? entry.Status : "Running…";
    }
    double? StepFraction(ToolCallEntry tool) => _stepProgress.TryGetValue(tool.ToolCallId, out var entry) ? entry.Fraction : null;
    bool StepCancelRequested(ToolCallEntry tool) => _stepProgress.TryGetValue(tool.ToolCallId, out var entry) && entry.CancelRequested;
    /// <summary>
    /// The first read pins the start time to the entry's AtUtc, and it stays until StepStatus
    /// prunes it.
    /// </summary>
    DateTime StepStarted(ToolCallEntry tool) => _stepStarted.GetOrAdd(tool.Id, _ => tool.AtUtc);
    /// <summary>
    /// The flag is set before asking the broker, so repeated clicks are ignored while a stop is
    /// pending. If there is no broker or Cancel does not return true, the flag is reset so the
    /// button works again, and a note explains the fallback.
    /// </summary>
    void CancelStep(ToolCallEntry tool)
    {
        if (tool.State != ToolCallState.Running) return;
        var entry = _stepProgress.GetOrAdd(tool.ToolCallId, _ => new());
        if (entry.CancelRequested) return;
        entry.CancelRequested = true;
        if (_progressBroker?.Cancel(tool.ToolCallId) is true) return;
        entry.CancelRequested = false;
        AddNote("info", "That step could not be stopped on its own (it may have just finished, be waiting for approval, or run inside the provider's session). Use Stop to end the whole turn.");
    }

    static string PermissionTitle(PermissionEntry entry) => string.IsNullOrWhiteSpace(entry.SkillName) ? entry.Title : entry.SkillName;
    static string PermissionTarget(PermissionEntry entry) => string.IsNullOrWhiteSpace(entry.FunctionName) ? null : entry.FunctionName;
    /// <summary>
    /// Requires at least one level and every level below Dangerous. An entry with no levels cannot
    /// be granted for the conversation.
    /// </summary>
    static bool CanGrantForConversation(PermissionEntry entry) =>
        entry.Levels.Count > 0 && entry.Levels.All(level => level < PermissionLevel.Dangerous);
    /// <summary>
    /// A null Approved means the request is still pending, so no decision is shown.
    /// </summary>
    static PermissionCardDecision? PermissionDecision(PermissionEntry entry) => entry.Approved switch
    {
        null => null,
        false => PermissionCardDecision.Deny,
        _ when entry.Scope == PermissionGrantScope.Conversation => PermissionCardDecision.AlwaysAllow,
        _ => PermissionCardDecision.ApproveOnce,
    };
    void AnswerQuestion(QuestionEntry entry, string text, IReadOnlyList<string> selected)
        => _runner?.AnswerQuestion(entry.RequestId, text, selected);
    void SkipQuestion(QuestionEntry entry) => _runner?.DeclineQuestion(entry.RequestId);
    void DecidePermission(PermissionEntry entry, PermissionCardDecision decision)
    {
        // An AlwaysAllow on an entry that cannot be granted for the conversation is quietly
        // narrowed to this turn only.
        var scope = decision == PermissionCardDecision.AlwaysAllow && CanGrantForConversation(entry)
            ? PermissionGrantScope.Conversation : PermissionGrantScope.Turn;
        _runner?.Respond(entry.RequestId, decision != PermissionCardDecision.Deny, scope);
    }
    /// <summary>
    /// Requires a recorded decision. During a running turn any decided entry can be changed; when
    /// idle, only a conversation grant that is still in force can be.
    /// </summary>
    bool CanChangePermission(PermissionEntry entry)
        => entry.Approved.HasValue
           && (_runner is not { IsRunning: true } ? entry.Scope == PermissionGrantScope.Conversation && !entry.GrantRevoked : true);
    bool PermissionChangeRequested(PermissionEntry entry)
    {
        // A stored request counts only while a turn runs, so ids left over from a finished turn no
        // longer show as pending.
        lock (_permissionChangeRequested) return _permissionChangeRequested.Contains(entry.RequestId) && _runner is { IsRunning: true };
    }
    /// <summary>
    /// Revokes a live conversation grant first. During a running turn it cancels the turn once per
    /// request id, because HashSet.Add returning false means a cancel was already sent.
    /// </summary>
    void ChangePermission(PermissionEntry entry)
    {
        if (entry.Scope == PermissionGrantScope.Conversation && !entry.GrantRevoked) _runner?.RevokePermission(entry.RequestId);
        if (_runner is { IsRunning: true })
        {
            lock (_permissionChangeRequested) if (!_permissionChangeRequested.Add(entry.RequestId)) return;
            _runner.Cancel();
        }
    }
    /// <summary>
    /// Returns no fragment unless the grant was withdrawn; otherwise it renders one muted span with
    /// sequence numbers 0 to 2.
    /// </summary>
    static RenderFragment PermissionReceiptNote(PermissionEntry entry) => entry.GrantRevoked ? builder =>
    {
        builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "sess-muted");
        builder.AddContent(2, "Grant withdrawn; the next request asks again."); builder.CloseElement();
    } : null;
    /// <summary>
    /// Scans from newest to oldest and returns the latest error or lanes-exhausted notice only if
    /// no new user request or finished, non-empty assistant reply came after it. Continuation
    /// requests and streaming or empty replies are skipped. For example, [user, error] yields the
    /// error's id, while [error, assistant "ok"] yields null.
    /// </summary>
    static string FindRecoveryNotice(IReadOnlyList<TranscriptEntry> entries, bool running)
    {
        if (running) return null;
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            switch (entries[i])
            {
                case NoticeEntry { Kind: NoticeKind.Error or NoticeKind.LanesExhausted } notice: return notice.Id;
                case UserEntry { IsContinuation: false }:
                case AssistantEntry { IsStreaming: false, Text.Length: > 0 }: return null;
            }
        }
        return null;
    }
    UserEntry LastRequest() => _runner?.Entries.OfType<UserEntry>().LastOrDefault(user => !user.IsContinuation);
    /// <summary>
    /// Retry is the accent action only when no continue action came before it. Continue, Retry and
    /// queue resume are disabled while destination delivery is blocked. The settings link appears
    /// only for lanes-exhausted notices.
    /// </summary>
    IReadOnlyList<ChatNoticeAction> RecoveryActions(NoticeEntry notice)
    {
        var actions = new List<ChatNoticeAction>();
        if (_runner is null) return actions;
        if (_runner.HasInterruptedWork)
            actions.Add(new("Continue interrupted work", EventCallback.Factory.Create(this, ContinueInterruptedWork)) { Title = "Inspect saved results, then continue the remaining work", Disabled = DestinationDeliveryBlocked, Style = ChatNoticeActionStyle.Accent });
        if (LastRequest() is { } request)
        {
            actions.Add(new("Retry", EventCallback.Factory.Create(this, () => RetryRequestAsync(request))) { Title = "Send the same request again", Disabled = DestinationDeliveryBlocked, Style = actions.Count > 0 ? ChatNoticeActionStyle.Secondary : ChatNoticeActionStyle.Accent });
            actions.Add(new("Edit", EventCallback.Factory.Create(this, () => EditRequest(request))) { Title = "Put the request back in the composer so you can change it", Style = ChatNoticeActionStyle.Secondary });
        }
        if (_runner.QueuePaused && _runner.QueuedMessages.Count > 0)
            actions.Add(new("Run queued follow-ups", EventCallback.Factory.Create(this, ResumeQueueAsync)) { Disabled = DestinationDeliveryBlocked, Style = ChatNoticeActionStyle.Secondary });
        if (notice.Kind == NoticeKind.LanesExhausted)
            actions.Add(new("Lane settings", EventCallback.Factory.Create(this, () => Nav.NavigateTo("/settings"))) { Title = "Check the configured lanes and keys", Style = ChatNoticeActionStyle.Secondary });
        return actions;
    }
    /// <summary>
    /// Resends the original text and attachments on the currently chosen lane, or with no lane when
    /// none is chosen.
    /// </summary>
    Task RetryRequestAsync(UserEntry request)
        => StartTurnAsync(request.Text, string.IsNullOrEmpty(_lane) ? null : _lane, request.Attachments);
    void EditRequest(UserEntry request) => SetComposerText(request.Text);
    static string RecoveryTitle(NoticeEntry notice) =>
        notice.Kind == NoticeKind.LanesExhausted ? "No lane could finish this" : "Let’s get this moving again";

    // ---- composer + context ----

    /// <summary>The chat whose dropped draft the recovery card offers; its text goes back after what the composer holds.</summary>
    DraftRecoveryContext? DraftRecoveryContext => _session is null ? null
        : new(this, _session.Id, text => SetComposerText(_draft.Length == 0 ? text : _draft + "\n" + text));
    /// <summary>
    /// Any previous editor is disposed before the store opens this session's draft. The draft is
    /// then read into the local text and file fields.
    /// </summary>
    void BindComposerDraft()
    {
        if (_session is null || App.Workspace is not { } host) return;
        _draftEditor?.Dispose();
        // The draft is keyed by the session's repository, the runtime scope and the session id.
        _draftEditor = App.ComposerDrafts.Store.Open(new(_session.RepositoryRoot, host.RuntimeReloadScope, _session.Id), "");
        ReadComposerDraft();
    }
    void ReadComposerDraft()
    {
        if (_disposed) return;
        var snapshot = _draftEditor?.Read();
        // With no editor or snapshot, the local fields keep their current values.
        if (snapshot is null) return;
        _draft = snapshot.Text;
        _attachments = snapshot.Files;
    }
    void OnComposerDraftChanged(ComposerDraftKey key)
    {
        // Changes to other drafts are ignored. The key is checked again inside InvokeAsync because
        // the editor can be rebound or the page disposed before the dispatch runs.
        if (_disposed || _draftEditor?.Key != key) return;
        _ = InvokeAsync(() =>
        {
            if (_disposed || _draftEditor?.Key != key) return;
            ReadComposerDraft(); StateHasChanged();
        });
    }
    void SetComposerText(string value, bool userEdit = true)
    {
        if (_disposed) return;
        // If the store rejects the write, the stored draft is reloaded instead of keeping the
        // local value. Programmatic sets with userEdit false leave _draftRevision unchanged.
        if (_draftEditor is not null && !_draftEditor.SetText(value)) { ReadComposerDraft(); return; }
        _draft = value;
        if (userEdit) _draftRevision++;
    }
    void SetComposerFiles(IReadOnlyList<CodingAttachment> files)
    {
        if (_disposed) return;
        if (_draftEditor is not null && !_draftEditor.SetFiles(files)) { ReadComposerDraft(); return; }
        _attachments = files;
    }
    /// <summary>
    /// Is 0 when there is no editor or snapshot.
    /// </summary>
    long ComposerFilesRevision => _draftEditor?.Read()?.FilesRevision ?? 0;
    /// <summary>
    /// The editor is captured when the callback is built, so an attachment edit begun under one
    /// draft cannot apply after the page binds another.
    /// </summary>
    Func<long, IReadOnlyList<CodingAttachment>, Task<bool>> ComposerFileEdit
    {
        get
        {
            var editor = _draftEditor;
            return (revision, files) => ApplyCapturedAttachmentEdit(editor, revision, files);
        }
    }
    /// <summary>
    /// Rejects the edit when the page is disposed, the captured editor was replaced, or the store
    /// refuses the expected revision; on rejection it rereads the stored draft. Focus is requested
    /// only when the count grows, so 2 to 3 files focuses the composer but swapping one file for
    /// another does not.
    /// </summary>
    Task<bool> ApplyCapturedAttachmentEdit(SessionComposerDraftStore.Editor editor,
        long expectedRevision, IReadOnlyList<CodingAttachment> files)
    {
        if (_disposed || editor is null || !ReferenceEquals(editor, _draftEditor)
            || !editor.SetFiles(files, expectedRevision))
        { ReadComposerDraft(); return Task.FromResult(false); }
        var added = files.Count > _attachments.Count;
        _attachments = files;
        if (added) _focusComposerPending = true;
        return Task.FromResult(true);
    }
    Task OnAttachmentsChanged(IReadOnlyList<CodingAttachment> files)
    {
        var added = files.Count > _attachments.Count;
        SetComposerFiles(files);
        if (added) _focusComposerPending = true;
        return Task.CompletedTask;
    }
    ContextInspectorSelection NextMessageContext => App.ContextChoices.Read(SessionId);
    /// <summary>
    /// Returns a default callback when no context choice exists. The built callback sends only if
    /// the attach generation and the choice object are unchanged, attachments are not busy and the
    /// text is not blank.
    /// </summary>
    EventCallback<string> ContextDraftSend
    {
        get
        {
            var choice = NextMessageContext;
            if (choice is null) return default;
            var generation = _attachGeneration; var runner = _runner;
            return EventCallback.Factory.Create<string>(this, text =>
                !_disposed && generation == _attachGeneration && ReferenceEquals(NextMessageContext, choice)
                && !_attachmentsBusy && !string.IsNullOrWhiteSpace(text) ? SendWithChosenContextAsync(runner, text, choice) : Task.CompletedTask);
        }
    }
    /// <summary>
    /// Needs a displayed task session outside the chat workspace, a working root, and a runner that
    /// reports no unfinished goal.
    /// </summary>
    bool HasContextCheckout => DisplayedTaskSession is { } task && _runner?.HasUnfinishedGoal == false
        && !App.Paths.IsChatWorkspace(task.RepositoryRoot) && _workingRoot is not null;
    /// <summary>
    /// Reuses the cached source while it is still current. Otherwise it builds and caches a new one
    /// from the runner, the attach generation and the working root.
    /// </summary>
    TaskContextSource ContextSourceFor(ConversationRunner runner)
    {
        if (_attaching || !HasContextCheckout) return null;
        var source = _contextSource;
        return source is null || !IsCurrentContextSource(source)
            ? _contextSource = new(runner, _attachGeneration, _workingRoot) : source;
    }
    bool IsCurrentContextSource(TaskContextSource source) =>
        !_disposed && !_attaching && HasContextCheckout && source.Runner.ConversationId == SessionId
        && ReferenceEquals(source.Runner, _runner) && source.Generation == _attachGeneration
        && source.Root == _workingRoot;
    bool CanChooseContext(string text)
    {
        if (!HasContextCheckout || _draftEditor is null || _runner is not { IsRunning: false } || DestinationDeliveryBlocked) return false;
        text = text.Trim();
        if (text.StartsWith('/')) return false;
        var name = LeadingDirective(text);
        return name is null || !Lanes.Any(lane => string.Equals(lane.Name, name, StringComparison.OrdinalIgnoreCase));
    }
    static string LeadingDirective(string text)
    {
        if (text.Length <= 1 || text[0] != '@') return null;
        var space = text.IndexOfAny([' ', '\t', '\n', '\r']);
        return space < 0 ? text[1..] : space > 1 ? text[1..space] : null;
    }
    void ChooseContext(
        TaskContextSource source, int generation,
        ContextInspectorSelection shown, ContextInspectorSelection selection)
    {
        // A null selection clears the choice without the source checks. A non-null one must come
        // from a current source, suit the current draft, match that source and draft, and target
        // this session before it is recorded under the draft's key.
        if (_disposed || generation != _attachGeneration) return;
        if (selection is not null && (!IsCurrentContextSource(source) || !CanChooseContext(_draft)
            || !selection.Matches(source, _draft) || selection.Draft.TaskId != SessionId)) return;
        App.ContextChoices.Change(SessionId, _draftEditor?.Key, shown, selection);
    }
}

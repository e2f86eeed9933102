/*
 * Handles the Session page's model picker, message sending, session handoff and typed goal
 * commands. Model lists load in the background, and results from an older request are dropped. A
 * message is tried against bug intake, goal messages, slash commands, natural-language comparisons
 * and "@lane" prefixes, in that order. If none of these takes it, the message steers or queues a
 * running runner, or starts a new turn. The generation and revision counters, together with the
 * _disposed flag, let each await detect that the page, composer or session changed underneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Files;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Pages;

public partial class Session : IDisposable
{
    /// <summary>
    /// Shows the lane's saved or default model straight away, then swaps in the catalog once it
    /// loads; each call bumps _modelGeneration so an earlier, slower load cannot overwrite a newer
    /// one.
    /// </summary>
    async Task PickModelAsync()
    {
        CodingLane? lane = Lanes.FirstOrDefault(l => string.Equals(l.Name, _lane, StringComparison.OrdinalIgnoreCase));
        WorkspaceHost? host = App.Workspace;
        // The lane name is matched case-insensitively; with no matching lane or no workspace, the
        // picker is left untouched.
        if (lane is null || host is null) return;

        int generation = ++_modelGeneration;
        // A model saved for this lane in the session takes precedence over the lane's default
        // model.
        _model = _session?.ModelChoices.GetValueOrDefault(lane.Name) ?? lane.Model;
        // The single default choice keeps the picker usable while loading and if the lookup fails.
        _models = new[] { lane.Model };
        _modelDetails = [];
        _catalogEfforts = new Dictionary<string, IReadOnlyList<string>>();
        _modelError = null;
        _modelSource = null;
        _modelsLoading = true;
        StateHasChanged();
        try
        {
            var loaded = await Task.Run(() => host.Selections.ListWithCatalogInfo());
            // For example, a pick holding generation 1 that finishes after a second pick set
            // generation 2 sees 1 != 2 and discards its result.
            if (_disposed || generation != _modelGeneration) return;
            _models = loaded.Models; _catalogEfforts = loaded.ReasoningEfforts; _modelDetails = loaded.Details; _modelSource = loaded.Source; _modelError = loaded.UnavailableReason;
        }
        catch (Exception ex)
        {
            // Cancellation is reported as a timeout; any other failure shows the exception
            // message.
            if (!_disposed && generation == _modelGeneration)
                _modelError = ex is OperationCanceledException ? "Model lookup timed out. Refresh to retry or enter a custom model ID." : ex.Message;
        }
        finally
        {
            // Only the newest call clears the loading flag, so a stale call finishing cannot hide
            // a newer call's spinner.
            if (!_disposed && generation == _modelGeneration) _modelsLoading = false;
        }
    }

    async Task SendAsync(string? raw)
    {
        // The runner is captured once so every later check refers to the same runner across
        // awaits.
        ConversationRunner? runner = _runner;
        string text = (raw ?? "").Trim();
        // Because && binds tighter than ||, an empty message is rejected only when there are also
        // no attachments; attachments alone may be sent.
        if (DestinationDeliveryBlocked || _attachmentsBusy || text.Length == 0 && _attachments.Count == 0) return;

        if (NextMessageContext is { } context)
        {
            if (_draft.Length == 0 && raw == context.Text.Trim()) SetComposerText(context.Text, false);
            AddNote("warn", "Open Context and review the source choices before sending.", null);
            return;
        }

        // These snapshots let later steps detect composer resets or edits made while an await was
        // pending.
        CodingAttachment[] attachments = _attachments.ToArray();
        int generation = _composerGeneration;
        long revision = _draftRevision;
        using SessionComposerDraftStore.Send? send = _draftEditor?.CaptureSend(raw ?? text, attachments);

        // Bug commands are handled locally and never start a model turn.
        if (UserBugIntake.IsCommand(text))
        {
            if (attachments.Length != 0)
            {
                send?.Complete(false, true);
                AddNote("warn", "Remove attachments before filing a bug report. Your draft was kept.", null);
                return;
            }
            // The draft is kept as it was before the await, so it can be compared with whatever
            // the user typed during submission.
            string draft = _draft;
            UserBugIntakeResult result = await App.UserBugIntake.SubmitAsync(App.SelfImprovementReporter, text, SessionId, default);
            if (result.Outcome == UserBugIntakeOutcome.Saved)
            {
                send?.Complete(true, true);
                if (_disposed || generation != _composerGeneration) return;
                // Without a captured send, the composer is cleared only if no edit bumped the
                // revision and ShouldClearDraft agrees.
                if (send is not null) ReadComposerDraft();
                else if (revision == _draftRevision && UserBugIntake.ShouldClearDraft(draft, _draft)) SetComposerText("", true);
                AddNote("info", $"Bug report saved: {result.Item.Id}",
                    $"Current stage: {result.Item.Stage}. It was saved locally without starting a model turn.");
            }
            else if (result.Outcome != UserBugIntakeOutcome.NotHandled)
            {
                send?.Complete(false, true);
                if (_disposed || generation != _composerGeneration) return;
                AddNote("warn", result.Message ?? "Bug report was not saved. Your draft was kept.", null);
            }
            // Every bug command ends here, including a NotHandled result, which adds no note.
            return;
        }

        if (runner is null || !CanDeliverTo(runner) || (_sideBySide?.IsRunning ?? false))
        {
            send?.Complete(false, true);
            return;
        }

        CloseSideBySide();
        // An attachments-only message gets this default text so the turn has a prompt.
        if (text.Length == 0) text = "Inspect the attached files.";

        // Set when the goal path asks about a leading file mention; the flag then skips comparison
        // and "@lane" parsing and aborts the send if the context checkout disappeared.
        bool leadingFile = false;
        async Task<bool> SendWithLeadingFileAsync()
        {
            leadingFile = true;
            return HasContextCheckout && await IsLeadingFileMentionAsync(runner, text);
        }

        // Slash text bypasses goal-message routing; a true result means the message was fully
        // handled there.
        if (!text.StartsWith('/') && await TrySendGoalMessageAsync(text, attachments, send, SendWithLeadingFileAsync)) return;

        // Re-checked after the await: the runner must still accept delivery, the composer must not
        // have been reset, and a leading-file send still needs its checkout.
        if (!CanDeliverTo(runner) || generation != _composerGeneration || leadingFile && !HasContextCheckout)
        {
            send?.Complete(false, true);
            return;
        }

        // The composer is cleared before slash and turn handling; the fallback clears it only if
        // nothing edited it since capture.
        if (send is not null)
        {
            send.TryClearText();
            ReadComposerDraft();
        }
        else if (revision == _draftRevision)
        {
            SetComposerText("", false);
        }

        // Action slash commands run only when there are no attachments.
        if (text.StartsWith('/') && attachments.Length == 0 && await TryRunActionSlashCommandAsync(text))
        {
            send?.Complete(true, false);
            return;
        }

        // A custom command expands to ordinary text, which then continues down the normal send
        // path.
        string? expansion = text.StartsWith('/') ? ExpandCustomCommand(text) : null;
        if (!string.IsNullOrEmpty(expansion))
        {
            text = expansion;
        }
        else if (text.StartsWith('/')
                 && (attachments.Length == 0 || CodingGoalCommand.IsInvocation(text) || IsVaultCommand(text))
                 && await TryHandleSlashCommandAsync(text, attachments, send))
        {
            send?.Complete(true, false);
            if (attachments.Length != 0 && IsVaultCommand(text))
                AddNote("info", "The attached files were not sent with the command; they stay attached for your next message.", null);
            return;
        }

        // An empty lane becomes null, meaning no lane override.
        string? lane = string.IsNullOrEmpty(_lane) ? null : _lane;
        // A natural-language comparison request is recognized only while the runner is idle and
        // the text is neither an "@lane" message nor a leading-file message.
        if (!leadingFile && !text.StartsWith('@') && !runner.IsRunning
            && SideBySideComparisonParser.TryParseNaturalLanguage(text, Lanes, _lane, _model, out var request, out var error))
        {
            send?.Complete(true, false);
            if (error != null)
            {
                AddNote("warn", error, null);
                StateHasChanged();
                return;
            }
            StartSideBySide(request);
            return;
        }

        // For example, "@fast fix the test" gives name "fast" and rest "fix the test". "@fast"
        // with no whitespace (index -1) or a known lane with empty rest is sent unchanged. space >
        // 1 requires at least one character after "@".
        if (!leadingFile && text.StartsWith('@'))
        {
            int space = text.IndexOfAny(new[] { ' ', '\t', '\n' });
            if (space > 1)
            {
                string name = text.Substring(1, space - 1);
                string rest = text.Substring(space + 1).Trim();
                CodingLane? target = Lanes.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                if (target is not null && rest.Length > 0)
                {
                    lane = target.Name;
                    // The lane switch is saved as the session's starting choice before sending; if
                    // saving fails, the send stops here.
                    if (!await SaveStartingChoiceAsync(SessionId, target.Name, target.Model, null)) return;
                    text = rest;
                }
                else if (target is null)
                {
                    AddNote("warn", $"No lane named '{name}'. Use /lanes to list them.", null);
                    return;
                }
            }
        }

        // Delivery is checked again because the awaits above may have changed the runner's state.
        if (!CanDeliverTo(runner))
        {
            CompleteComposerSend(false, raw ?? text, attachments, generation, revision, send);
            return;
        }

        // A busy runner receives the text as a steer or a queued prompt, depending on _sendMode;
        // otherwise a new turn starts below.
        if (runner.IsRunning)
        {
            AppPreferences preferences = App.Preferences.Current;
            // Use the picker's model for the active lane (or when no lane is selected), otherwise
            // the target lane's default model.
            string? model = lane is null || string.Equals(lane, _lane, StringComparison.OrdinalIgnoreCase)
                ? _model
                : Lanes.FirstOrDefault(l => string.Equals(l.Name, lane, StringComparison.OrdinalIgnoreCase))?.Model;
            bool accepted = _sendMode == "steer"
                ? await runner.SteerAsync(text, lane, preferences.Mode, preferences.HandOffOnRefusal, model, attachments)
                : await runner.AddQueuedPromptAsync(text, lane, preferences.Mode, preferences.HandOffOnRefusal, model, attachments);
            CompleteComposerSend(accepted, raw ?? text, attachments, generation, revision, send);
            return;
        }

        await StartTurnAsync(runner, text, lane, attachments, generation, revision, raw ?? text, send);
    }

    /// <summary>
    /// Returns false when the page was disposed, the page moved to another session, a reattach
    /// happened during the fetch, or the session no longer exists.
    /// </summary>
    async Task<bool> HandoffWorkspaceSessionAsync(string sessionId)
    {
        int attachGeneration = _attachGeneration;
        WorkspaceSessionInfo? session = await Task.Run(() => App.Workspace!.GetSessionAsync(sessionId));
        if (_disposed || SessionId != sessionId || attachGeneration != _attachGeneration) return false;
        if (session is null) return false;

        // An update older than the current snapshot is ignored; for example, a fetched
        // DestinationRevision of 4 against a current 5 is rejected, and a missing selection counts
        // as revision 0.
        if (_session is { } current && current.Id == sessionId
            && (session.DestinationRevision < current.DestinationRevision
                || (session.Selection?.Revision ?? 0L) < (current.Selection?.Revision ?? 0L)))
            return false;

        // Lane and model are reset only when the last starting command changed, so unrelated
        // updates keep the user's picker choice.
        bool startingChanged = session.LastStartingCommand is { } command
            && (_session is null || _session.LastStartingCommand != command);

        _session = session;
        if (startingChanged)
        {
            _lane = ResolveLane(session.Selection?.Route ?? session.LaneName);
            _model = session.Selection?.Model ?? Lanes.FirstOrDefault(l => string.Equals(l.Name, _lane, StringComparison.OrdinalIgnoreCase))?.Model ?? "";
            _models = [_model];
            // Bumping the generation makes any in-flight catalog load discard its result.
            _modelGeneration++;
            _modelsLoading = false;
        }
        return true;
    }

    /// <summary>
    /// Runs a typed <c>/goal</c> command on this task's runner: start (with the attachments), status, pause, resume or
    /// cancel. A start or resume that the runner refuses (plan first is on, or another goal is unfinished) leaves the
    /// composer's text in place and says why.
    /// </summary>
    private async Task RunGoalCommandAsync(
        string arguments,
        IReadOnlyList<CodingAttachment> attachments,
        SessionComposerDraftStore.Send? draftSend)
    {
        // Without a runner, the command does nothing and adds no note.
        if (_runner is not { } runner) return;
        var command = CodingGoalCommand.Parse(arguments);
        var preferences = App.Preferences.Current;
        // An empty lane is passed as "", and an empty model as null.
        var lane = string.IsNullOrEmpty(_lane) ? "" : _lane;
        var model = _model.Length > 0 ? _model : null;
        switch (command.Kind)
        {
            case CodingGoalCommandKind.Invalid:
                draftSend?.Complete(false);
                AddNote("warn", command.Error ?? "That /goal command is not recognized.");
                break;
            case CodingGoalCommandKind.Status:
                AddNote("info", runner.GoalStatusText);
                break;
            case CodingGoalCommandKind.Pause:
                await runner.PauseGoalAsync();
                break;
            case CodingGoalCommandKind.Clear:
                await runner.CancelGoalAsync();
                break;
            case CodingGoalCommandKind.Resume:
                if (!CanDeliverTo(runner) || !runner.ResumeGoal(lane, preferences.Mode, preferences.HandOffOnRefusal, model))
                    AddNote("warn", "The goal could not be resumed: there is none to resume, plan first is on, or the task is busy.");
                break;
            case CodingGoalCommandKind.Start:
                if (!CanDeliverTo(runner) || !await runner.StartGoalAsync(
                        command.Objective!, lane, preferences.Mode, preferences.HandOffOnRefusal, model, attachments))
                {
                    draftSend?.Complete(false);
                    AddNote("warn", "The goal was not started: end the unfinished goal or turn off plan first, then try again.");
                }
                break;
        }
        // Every command kind scrolls the transcript and re-renders, including the invalid ones.
        _forceScroll = true;
        StateHasChanged();
    }
}

/*
 * Handles the session page's composer input and the page actions around it. OnSendAsync puts each
 * send through a fixed order: bug-report intake, custom command expansion, built-in slash
 * commands, an @lane prefix, and then either a steer or queue into a running turn or a new turn.
 * TryRunCommandAsync sends built-in commands to page helpers, navigation or the session service,
 * then re-renders. The other methods persist model and title choices, fork or create sessions, and
 * run a model comparison off the UI thread. They also keep the changes and artifacts panels
 * mutually exclusive and format transcript metadata; messages for the user are collected in _notes
 * through AddNote.
 */
using System.Linq;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Chat.Components;
using SydeTor.Coding;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
    {
        private async Task OnSendAsync(string raw)
        {
            // The runner is read once into a local, so the null check and the later calls all use
            // the same instance even if _runner is replaced during one of the awaits.
            var runner = _runner;
            var text = (raw ?? "").Trim();
            // Nothing is sent while attachments are still being processed, or when there is
            // neither text nor an attachment. Whitespace-only input with one attachment still goes
            // on.
            if (_attachmentsBusy || (text.Length == 0 && _attachments.Count == 0)) return;

            // The attachments are snapshotted before any await, so what is sent is fixed at this
            // point even if _attachments changes while a call is pending.
            var captured = _attachments.ToArray();
            // Bug-report commands are handled before the runner null check, so they work without a
            // runner and never start a model turn.
            if (UserBugIntake.IsCommand(text))
            {
                if (captured.Length > 0)
                {
                    AddNote("warn", "Remove attachments before filing a bug report. Your draft was kept.");
                    return;
                }

                // The draft is captured before the save so ShouldClearDraft can compare it with
                // whatever the composer holds once the save completes.
                var draftAtAdmission = _draft;
                var bugResult = await App.UserBugIntake.SubmitAsync(App.SelfImprovementReporter, text, SessionId);
                if (bugResult.Outcome == UserBugIntakeOutcome.Saved)
                {
                    if (UserBugIntake.ShouldClearDraft(draftAtAdmission, _draft)) _draft = "";
                    AddNote("info", "Bug report saved: " + bugResult.Item!.Id,
                        "Current stage: " + bugResult.Item.Stage + ". It was saved locally without starting a model turn.");
                }
                else if (bugResult.Outcome != UserBugIntakeOutcome.NotHandled)
                    AddNote("warn", bugResult.Message ?? "Bug report was not saved. Your draft was kept.");
                // Every intake outcome returns here, including NotHandled, which adds no note, so
                // a bug command's text is never forwarded to a model.
                return;
            }
            if (runner is null) return;
            // An attachment-only send gets a default prompt so the model still has an instruction.
            if (text.Length == 0) text = "Inspect the attached files.";
            // The draft is cleared before dispatch; the failure paths that want the text back
            // restore it themselves, as the queue failure and the unknown-command branch do.
            _draft = "";

            // A custom command expands into a prompt and skips command dispatch.
            var expandedCommand = false;
            if (text.StartsWith('/'))
            {
                // A null or empty expansion leaves the text unchanged, so it falls through to
                // built-in command dispatch.
                var expanded = ExpandCustomCommand(text);
                if (expanded is { Length: > 0 })
                {
                    text = expanded;
                    expandedCommand = true;
                }
            }

            // Slash commands are meta-actions, never sent to a model. When files
            // are attached, leave any literal command text as the prompt.
            if (!expandedCommand && captured.Length == 0 && text.StartsWith('/') && await TryRunCommandAsync(text)) return;

            // An empty _lane becomes null, meaning no lane is named for this turn.
            var lane = string.IsNullOrEmpty(_lane) ? null : _lane;
            if (text.StartsWith('@'))
            {
                // For "@fast fix the build" the first whitespace is at index 5, giving name "fast"
                // and rest "fix the build".
                var space = text.IndexOfAny(new[] { ' ', '\t', '\n' });
                // A check of more than 1 needs at least one name character, so "@ text" or a lone
                // "@name" is sent unchanged as an ordinary prompt.
                if (space > 1)
                {
                    var name = text[1..space];
                    var rest = text[(space + 1)..].Trim();
                    var match = Lanes.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                    // A matching lane with nothing after it falls through, and the whole text goes
                    // to the current lane. An unknown name stops the send and does not restore the
                    // draft.
                    if (match is not null && rest.Length > 0)
                    {
                        lane = match.Name;
                        // The lane choice is persisted for the session with its configured name
                        // and model, and the prefix is dropped from the prompt.
                        await App.Sessions.SetUserLaneAsync(SessionId, match.Name, match.Model);
                        text = rest;
                    }
                    else if (match is null)
                    {
                        AddNote("warn", $"No lane named '{name}'. Use /lanes to list them.");
                        return;
                    }
                }
            }

            // While a turn is running, the message joins that turn instead of starting another.
            if (runner.IsRunning)
            {
                var preferences = App.Preferences.Current;
                // The composer's model is used when the target lane is the selected one or none is
                // named; a delegated @lane uses that lane's configured model, or null when no lane matches.
                var queueLane = lane is null || string.Equals(lane, _lane, StringComparison.OrdinalIgnoreCase)
                    ? _model
                    : Lanes.FirstOrDefault(l => l.Name == lane)?.Model;
                // Only the "steer" send mode steers; any other value queues the prompt behind the
                // running turn.
                var queued = _sendMode == "steer"
                    ? await runner.SteerAsync(text, lane, preferences.Mode, preferences.HandOffOnRefusal, queueLane, captured)
                    : await runner.AddQueuedPromptAsync(text, lane, preferences.Mode, preferences.HandOffOnRefusal, queueLane, captured);
                // Attachments are cleared only once the runner has accepted the message, so a
                // rejected send keeps them for the retry.
                if (queued) _attachments = [];
                else
                {
                    // The raw input is restored, including any @lane prefix or expanded command
                    // text, so resending reproduces the original request. A null raw falls back to
                    // the processed text.
                    _draft = raw ?? text;
                    AddNote("warn", "The message was not submitted. It remains in the composer; try again after the current turn settles.");
                }
                return;
            }
            // With the runner idle, the message starts a turn directly on the resolved lane.
            await StartTurnAsync(text, lane, captured);
        }


        /// <summary>Client commands that never reach a model; returns true when consumed.</summary>
        private async Task<bool> TryRunCommandAsync(string text)
        {
            // The command is the lowercased text between the slash and the first whitespace:
            // "/Lane fast" gives command "lane" and arg "fast".
            var space = text.IndexOfAny(new[] { ' ', '\t', '\n' });
            var command = (space < 0 ? text[1..] : text[1..space]).ToLowerInvariant();
            var arg = space < 0 ? "" : text[(space + 1)..].Trim();
            // A name that is not built in is consumed as unknown only when it is a single word
            // with no further '/'. The draft is restored, since OnSendAsync already cleared it,
            // and the miss is recorded. Texts like "/tmp/x is missing" return false and go on to
            // the model as a prompt.
            if (!BuiltInSlashCommands.Any(c => c.Name == command))
            {
                if (space < 0 && !command.Contains('/'))
                {
                    _draft = text;
                    AddNote("warn", $"Unknown command /{command}. Type /help for the list.");
                    SelfImprovementCapture.UnknownCommand(App.SelfImprovementReporter, text,
                        _slashCommands.Select(c => c.Name), SessionId);
                    return true;
                }
                return false;
            }

            switch (command)
            {
                case "help":
                {
                    // Custom commands are reloaded from the repository root first, so the help
                    // list reflects files added since the page loaded.
                    await LoadCustomCommandsAsync(App.Workspace?.RepositoryRoot);
                    var builtIn = string.Join("\n", BuiltInSlashCommands.Select(c => "/" + c.Name + " - " + c.Description));
                    var custom = _customCommands.Count == 0
                        ? "\nCustom commands: add markdown files to .milevan/commands/ or the Lanverel Code data folder's commands/."
                        : "\n\nCustom commands\n" + string.Join("\n", _customCommands.Select(c => $"/{c.Name} - {c.Description} ({ExtensionFiles.Label(c.Source)})"));
                    AddNote("info", "Commands", builtIn + "\n@<lane> <message> - run one message on a specific lane" + custom);
                    break;
                }
                case "lanes":
                    // The currently selected lane is prefixed with "* " and the others are
                    // indented to line up.
                    AddNote("info", "Lanes", Lanes.Count == 0
                        ? "No lanes are configured. Add one in Settings."
                        : string.Join("\n", Lanes.Select(l => $"{(l.Name == _lane ? "* " : "  ")}{l.Name} ({l.Route})")));
                    break;
                case "auto":
                    await App.Sessions.RequestReassessmentAsync(SessionId);
                    // The session is reloaded after the reassessment request; if GetAsync returns
                    // null the previous copy is kept.
                    _session = await App.Sessions.GetAsync(SessionId) ?? _session;
                    AddNote("info", "Automatic selection will reassess your next message when enabled in Settings.");
                    break;
                case "lane":
                {
                    // With no argument, the current lane is reported instead of changed.
                    if (arg.Length == 0) { AddNote("info", $"Current lane: {(_lane.Length > 0 ? _lane : "none")}. Usage: /lane <name>"); break; }
                    // Matching ignores case, but SelectLaneAsync receives the lane's configured
                    // name, so "/lane FAST" selects "fast" as stored.
                    var match = Lanes.FirstOrDefault(l => string.Equals(l.Name, arg, StringComparison.OrdinalIgnoreCase));
                    if (match is null) { AddNote("warn", $"No lane named '{arg}'. Use /lanes to list them."); break; }
                    await SelectLaneAsync(match.Name);
                    AddNote("info", $"Lane set to {match.Name}.");
                    break;
                }
                case "new":
                    await NewSessionAsync();
                    break;
                case "fork":
                    await ForkSessionAsync();
                    break;
                case "clear":
                    // Clearing empties both the runner's transcript and the page's own notes.
                    _runner?.ClearTranscript();
                    _notes.Clear();
                    break;
                case "plan":
                    TogglePlanMode();
                    // The message reports the mode as it stands after the toggle, read back from
                    // the runner.
                    AddNote("info", _runner?.PlanMode == true
                        ? "Plan first is on: the next turns investigate read-only and end with a plan to approve."
                        : "Plan first is off.");
                    break;
                case "compare" or "review":
                {
                    // Only API model lanes can answer a plain prompt, so a
                    // comparison needs two of them; native CLI lanes are agents.
                    var apiLanes = Lanes.Count(l => !l.IsNative);
                    // Native lanes are excluded from the count, so three lanes of which two are
                    // native still give only one API lane and the command stops here.
                    if (apiLanes < 2)
                    {
                        AddNote("warn", "Comparing models needs at least two API model lanes (native CLI lanes cannot answer a plain prompt). Add provider keys in Settings.");
                        break;
                    }
                    // When _compare is null nothing opens and no note is added; the argument
                    // becomes the dialog's starting text.
                    if (_compare is not null) await _compare.OpenAsync(arg);
                    break;
                }
                // Both diff and status open the changes panel and bump _refreshToken, the same
                // signal ToggleChanges gives when it opens the panel.
                case "diff":
                    _showChanges = true;
                    _refreshToken++;
                    break;
                case "status":
                    _showChanges = true;
                    _refreshToken++;
                    break;
                case "undo" or "rewind":
                    await UndoLastTurnAsync();
                    break;
                // The full text, not just the argument, is passed on, so the handler sees which
                // alias was typed.
                case "secrets" or "secret" or "forget":
                    await HandleSecretCommandAsync(text);
                    break;
                case "import-passwords":
                    await ImportPasswordsAsync(arg);
                    break;
                case "settings":
                    Nav.NavigateTo("/settings");
                    break;
                case "agents":
                    Nav.NavigateTo("/agents");
                    break;
                case "schedules":
                    Nav.NavigateTo("/schedules");
                    break;
                case "self-improvement":
                    Nav.NavigateTo("/self-improvement");
                    break;
                // Hooks and MCP have no page of their own here; both go to the general settings
                // page.
                case "hooks" or "mcp":
                    Nav.NavigateTo("/settings");
                    break;
                case "memory":
                    Nav.NavigateTo("/settings/memory");
                    break;
                case "compact":
                    if (_runner is null) break;
                    // RequestCompaction returns false while a turn is running, and the user is
                    // asked to retry later.
                    AddNote("info", _runner.RequestCompaction()
                        ? "The next message compacts the conversation context first (API lanes; native CLIs manage their own context)."
                        : "A turn is running. Ask again when it has finished.");
                    break;
                case "cost":
                    await ShowUsageAsync();
                    break;
                case "export":
                    await ExportTranscriptAsync(arg);
                    break;
                case "init":
                    // Init starts a turn with a fixed instruction prompt on the selected lane and
                    // with no attachments.
                    await StartTurnAsync(
                        "Set up this repository's agent instructions. First look for an existing " +
                            "AGENTS.md or CLAUDE.md at the repository root and read it; if one exists, " +
                            "improve it rather than replacing it, keeping every existing rule. Then " +
                            "examine the repository (README, build files, project layout, test projects, " +
                            "scripts, CI configuration) and write a concise AGENTS.md at the root that " +
                            "tells a coding agent: what the project is and how it is laid out; the exact " +
                            "commands to build, run and test (and which test lanes matter); code style and " +
                            "conventions that are not obvious from the code; where configuration and " +
                            "secrets come from, without recording any secret; and the rules an agent must " +
                            "follow before committing. Keep it under about 150 lines, use headings and " +
                            "bullet lists, state only what you verified in the repository, and do not " +
                            "invent commands. If CLAUDE.md exists and AGENTS.md does not, create AGENTS.md " +
                            "and leave CLAUDE.md as a one-line pointer to it only if you were asked to; " +
                            "otherwise do not touch CLAUDE.md. Finish by listing what you wrote and " +
                            "anything you could not verify.",
                        string.IsNullOrEmpty(_lane) ? null : _lane,
                        Array.Empty<CodingAttachment>());
                    break;
                case "history":
                    Nav.NavigateTo(AppNavigation.HistoryUrl(arg), false);
                    break;
                case "summary":
                    // With no argument, the summary view opens on the "past week" range.
                    Nav.NavigateTo(AppNavigation.HistoryUrl(null, arg.Length > 0 ? arg : "past week"), false);
                    break;
            }
            // Every consumed built-in command ends here, including the navigation ones, with a
            // re-render and a forced scroll to the newest note.
            StateHasChanged();
            _forceScroll = true;
            return true;
        }


        /// <summary>
        /// Adding a note does not render; callers either call StateHasChanged themselves or rely on
        /// the render after the event handler.
        /// </summary>
        private void AddNote(string kind, string text, string? details = null) => _notes.Add(new Note(kind, text, details));

        /// <summary>
        /// Runs the panel review off the UI thread while a pending note is shown, then replaces
        /// that note with the outcome or the error.
        /// </summary>
        /// <summary>The composer's draft, which a model comparison takes as its material; null when empty.</summary>
        private string? DraftModelComparisonContext() => String.IsNullOrWhiteSpace(_draft) ? null : _draft.Trim();

        private async Task RunComparisonAsync(ModelCompareStart start)
        {
            // The service comes from the workspace's service provider; with no workspace, or no
            // registered service, comparison is reported as unavailable.
            var review = App.Workspace?.Services.GetService(typeof(ModelPanelReviewService)) as ModelPanelReviewService;
            if (review is null)
            {
                AddNote("warn", "Comparing models is unavailable in this workspace.");
                return;
            }
            // A panel pick can go stale between the dialog opening and the send
            // (a lane removed, its model changed). Re-resolve each chosen model
            // against the lanes as they are now rather than trusting the snapshot.
            var lanes = Lanes;
            // Each chosen model and the judge are resolved against the lanes as they are now, so a
            // lane removed after the dialog opened does not reach the request.
            var models = start.Models.Select(p => ModelCompareChoices.ForRequest(p, lanes)).ToList();
            var judge = ModelCompareChoices.ForRequest(start.Judge, lanes);
            // The pending note is added and rendered before the long call so the user sees
            // progress during a review that can take minutes.
            var pending = new Note("info",
                $"Comparing {models.Count} models: each answers, then they review each other's answers and may concede. {judge} judges only if they still disagree. This can take a few minutes.",
                "Prompt:\n" + start.Question);
            _notes.Add(pending);
            _forceScroll = true;
            StateHasChanged();
            ModelPanelReviewResult result;
            try
            {
                // Task.Run moves the review off the component's synchronization context, which is
                // why later renders go through InvokeAsync.
                result = await Task.Run(() => review.ReviewAsync(new ModelPanelReviewRequest(
                    start.Question, null, null, SessionId, models, judge)));
            }
            catch (Exception error)
            {
                // On failure the pending note is swapped for an error note carrying the exception
                // message.
                _notes.Remove(pending);
                AddNote("error", "The model comparison failed.", error.Message);
                await InvokeAsync(StateHasChanged);
                return;
            }
            _notes.Remove(pending);
            // Without a winner the message is generic. Otherwise DecidedBy picks the wording:
            // consensus, judge, or any other value, including a null Debate, gives the plain
            // winner line.
            var summary = result.Success
                ? (result.Winner is null
                    ? "The model comparison finished."
                    : result.Debate?.DecidedBy switch
                    {
                        "consensus" => "The models agreed: " + result.Winner + " gave the best answer.",
                        "judge" => $"The models disagreed; the judge {result.Debate.Judge} picked {result.Winner}.",
                        _ => "Model comparison: " + result.Winner + " gave the best answer."
                    })
                : "The model comparison did not run.";
            // Kind reflects the outcome: a run that could not complete is a
            // warning, not a success.
            AddNote(result.Success ? "info" : "warn", summary, result.Summary);
            // The outcome note is scrolled into view because it arrives long after the user's last
            // action.
            _forceScroll = true;
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnLaneChanged(ChangeEventArgs e)
        {
            var name = e.Value?.ToString();
            // An empty or null selection is ignored, so the current lane stays.
            if (!string.IsNullOrEmpty(name)) await SelectLaneAsync(name);
        }

        private async Task RefreshModelsAsync()
        {
            var host = App.Workspace;
            // Local model discovery runs on the thread pool first, then the model list is reloaded
            // so newly found models appear in the picker.
            if (host is not null) await Task.Run(() => host.DiscoverLocalModelsAsync());
            await LoadModelsAsync();
        }

        /// <summary>Composer picker: applied locally, then persisted for this one session.</summary>
        private async Task SaveModelAsync(string model)
        {
            // The model is applied before persisting, so a failed save still leaves it in effect
            // for the next message.
            _model = model;
            try
            {
                await App.Sessions.SetModelAsync(SessionId, _lane, model);
                _session = await App.Sessions.GetAsync(SessionId) ?? _session;
            }
            catch (Exception)
            {
                // _model is kept: the choice still applies to the next message.
                AddNote("warn", "This model will be used for the next message, but the choice could not be saved for future sessions.");
            }
        }

        private void ToggleArtifacts()
        {
            _showArtifacts = !_showArtifacts;
            // Opening artifacts hides changes; closing it leaves changes as they were.
            if (_showArtifacts) _showChanges = false;
        }

        private void OpenArtifact(string path)
        {
            // Opening an artifact always shows the artifacts panel, even if it was closed, and
            // hides the changes panel.
            _artifactPath = path;
            _showArtifacts = true;
            _showChanges = false;
        }

        private async Task RenameAsync(string title)
        {
            // Rename failures are ignored; the session is reloaded anyway, so the title shown is
            // whatever the store holds.
            try { await App.Sessions.RenameAsync(SessionId, title); }
            catch { }
            _session = await App.Sessions.GetAsync(SessionId) ?? _session;
        }

        private async Task NewSessionAsync()
        {
            try
            {
                // Navigation happens only after the new session exists; a failure stays on this
                // page with an error note.
                var fresh = await App.NewSessionAsync();
                Nav.NavigateTo(AppNavigation.SessionUrl(fresh.Id));
            }
            catch (Exception ex)
            {
                AddNote("error", "Could not create a session.", ex.Message);
            }
        }

        /// <summary>
        /// Copies the conversation into a new session for trying another approach.
        /// </summary>
        private async Task ForkSessionAsync()
        {
            // The _forking flag stops a second fork from starting while one is pending; finally
            // resets it on success and failure alike.
            if (_runner is null || _forking) return;
            _forking = true;
            try
            {
                var fork = await _runner.ForkAsync();
                // The fork is recorded as the last session before navigating, so reopening the app
                // lands on the fork.
                App.Preferences.Update(p => p.LastSessionId = fork.Id);
                Nav.NavigateTo(AppNavigation.SessionUrl(fork.Id));
            }
            catch (Exception ex)
            {
                AddNote("error", "Could not fork the conversation.", ex.Message);
            }
            finally { _forking = false; }
        }

        private void ToggleChanges()
        {
            _showChanges = !_showChanges;
            if (_showChanges) _showArtifacts = false;
            // The refresh token is bumped only on opening, so the panel reloads each time it is
            // shown.
            if (_showChanges) _refreshToken++;
        }

        private void OnChangeCount(int count)
        {
            _changeCount = count;
            // The count comes from a child callback, so a render is requested for the page to show
            // it.
            RequestRender();
        }

        private void ToggleExpanded(string id)
        {
            // The id is toggled: removed when present, otherwise added.
            if (!_expanded.Remove(id)) _expanded.Add(id);
        }

        /// <summary>
        /// Any state not listed here, including states added later to the enum, shows as Running.
        /// </summary>
        private static ToolCallCardState MapState(ToolCallState state) => state switch
        {
            ToolCallState.Completed => ToolCallCardState.Completed,
            ToolCallState.Failed => ToolCallCardState.Failed,
            ToolCallState.Blocked => ToolCallCardState.Blocked,
            _ => ToolCallCardState.Running,
        };

        /// <summary>
        /// Unlisted notice kinds fall back to "info".
        /// </summary>
        private static string NoticeKindName(NoticeKind kind) => kind switch
        {
            NoticeKind.LaneSelected => "lane",
            NoticeKind.HandOff => "handoff",
            NoticeKind.LanesExhausted => "exhausted",
            NoticeKind.Error => "error",
            NoticeKind.Cancelled => "cancelled",
            NoticeKind.Compaction => "compaction",
            NoticeKind.Secret => "secret",
            _ => "info",
        };

        private static string UserMeta(UserEntry entry) => AppNavigation.ClockTime(entry.AtUtc);

        private static string AssistantMeta(AssistantEntry entry)
        {
            var parts = new List<string> { AppNavigation.ClockTime(entry.AtUtc) };
            if (!string.IsNullOrEmpty(entry.LaneName)) parts.Add(entry.LaneName!);
            if (entry.Duration is { } duration)
                parts.Add(duration.TotalSeconds < 60 ? $"{duration.TotalSeconds:0.#}s" : $"{(int)duration.TotalMinutes}m {duration.Seconds}s");
            return string.Join(" · ", parts);
        }

        public void Dispose()
        {
            // _disposed is set first, then the page unsubscribes from App.Changed so no further
            // change events reach it, and finally DetachIde and Detach run.
            _disposed = true;
            App.Changed -= OnAppChanged;
            DetachIde();
            Detach();
        }
}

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
        private void AddNote(string kind, string text, string? details = null) => _notes.Add(new Note(kind, text, details));

        /// <summary>
        /// Runs the panel review off the UI thread while a pending note is shown, then replaces
        /// that note with the outcome or the error.
        /// </summary>
        /// <summary>The composer's draft, which a model comparison takes as its material; null when empty.</summary>
        private string? DraftModelComparisonContext() => String.IsNullOrWhiteSpace(_draft) ? null : _draft.Trim();

        private async Task RunComparisonAsync(ModelCompareStart start)
        {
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
            // Each choice is resolved against the current lanes, not the ones captured when the
            // dialog opened.
            var models = start.Models.Select(p => ModelCompareChoices.ForRequest(p, lanes)).ToList();
            var judge = ModelCompareChoices.ForRequest(start.Judge, lanes);
            var pending = new Note("info",
                $"Comparing {models.Count} models: each answers, then they review each other's answers and may concede. {judge} judges only if they still disagree. This can take a few minutes.",
                "Prompt:\n" + start.Question);
            _notes.Add(pending);
            _forceScroll = true;
            StateHasChanged();
            ModelPanelReviewResult result;
            try
            {
                // Task.Run moves the review off the caller's context, so the UI is refreshed
                // afterwards through InvokeAsync.
                result = await Task.Run(() => review.ReviewAsync(new ModelPanelReviewRequest(
                    start.Question, null, null, SessionId, models, judge)));
            }
            catch (Exception error)
            {
                // The pending note is removed on both failure and success so it never stays behind
                // after the run.
                _notes.Remove(pending);
                AddNote("error", "The model comparison failed.", error.Message);
                await InvokeAsync(StateHasChanged);
                return;
            }
            _notes.Remove(pending);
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
            _forceScroll = true;
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnLaneChanged(ChangeEventArgs e)
        {
            var name = e.Value?.ToString();
            if (!string.IsNullOrEmpty(name)) await SelectLaneAsync(name);
        }

        private async Task RefreshModelsAsync()
        {
            var host = App.Workspace;
            // Model discovery runs on the thread pool and the list is reloaded afterwards, even
            // when no workspace is open.
            if (host is not null) await Task.Run(() => host.DiscoverLocalModelsAsync());
            await LoadModelsAsync();
        }

        /// <summary>Composer picker: applied locally, then persisted for this one session.</summary>
        private async Task SaveModelAsync(string model)
        {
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
            if (_showArtifacts) _showChanges = false;
        }

        private void OpenArtifact(string path)
        {
            _artifactPath = path;
            _showArtifacts = true;
            _showChanges = false;
        }

        private async Task RenameAsync(string title)
        {
            // A failed rename is ignored; the reload below shows whichever title is actually
            // stored.
            try { await App.Sessions.RenameAsync(SessionId, title); }
            catch { }
            _session = await App.Sessions.GetAsync(SessionId) ?? _session;
        }

        private async Task NewSessionAsync()
        {
            try
            {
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
            // The _forking flag blocks a second fork while one is in progress, and finally resets
            // it even when the fork fails.
            if (_runner is null || _forking) return;
            _forking = true;
            try
            {
                var fork = await _runner.ForkAsync();
                // The fork is recorded as the last session before navigating, so it is the one
                // reopened next time.
                App.Preferences.Update(p => p.LastSessionId = fork.Id);
                Nav.NavigateTo(AppNavigation.SessionUrl(fork.Id));
            }
            catch (Exception ex)
            {
                AddNote("error", "Could not fork the conversation.", ex.Message);
            }
            finally { _forking = false; }
        }

        /// <summary>
        /// The changes and artifacts panels are mutually exclusive; opening changes also bumps the
        /// token to refresh the diff.
        /// </summary>
        private void ToggleChanges()
        {
            _showChanges = !_showChanges;
            if (_showChanges) _showArtifacts = false;
            if (_showChanges) _refreshToken++;
        }

        private void OnChangeCount(int count)
        {
            _changeCount = count;
            RequestRender();
        }

        private void ToggleExpanded(string id)
        {
            // Toggles membership: Remove returns false when the id was absent, and the id is then
            // added.
            if (!_expanded.Remove(id)) _expanded.Add(id);
        }

        private static ToolCallCardState MapState(ToolCallState state) => state switch
        {
            ToolCallState.Completed => ToolCallCardState.Completed,
            ToolCallState.Failed => ToolCallCardState.Failed,
            ToolCallState.Blocked => ToolCallCardState.Blocked,
            _ => ToolCallCardState.Running,
        };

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
            // _disposed is set first so handlers that are still in flight can see the page is gone
            // before the unsubscribes and detaches happen.
            _disposed = true;
            App.Changed -= OnAppChanged;
            DetachIde();
            Detach();
        }
}

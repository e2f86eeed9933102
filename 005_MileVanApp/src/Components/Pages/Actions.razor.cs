/*
 * Code-behind for a Blazor page that keeps several filtered views of the action list and of recent
 * runs, and reloads them whenever AppState raises ActionsChanged or Changed. It follows one active
 * run through ActionRunProgressChanged. Those handlers can be called away from the render context,
 * so each one goes back through InvokeAsync, and each returns early once Dispose has set
 * _disposed. User operations go through AppState and its ActionStore. Only SendToAiAsync reloads
 * the lists itself; after a placement toggle, delete or restore, the lists change only when a
 * change event arrives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Actions;

namespace MileVan.App.Components.Pages;

/// <summary>
/// Actions management surface. Lists global and current-project actions in tabbed sections,
/// lets the user run, stop and inspect actions, pin/unpin them to the left panel or the end of
/// results, hide, restore or delete them, and create or edit actions from plain English
/// (sends the prompt to the AI action-authoring service).
/// </summary>
public sealed partial class Actions : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// _allActions and the scope lists include hidden actions; only _visibleActions leaves them
    /// out.
    /// </summary>
    private IReadOnlyList<CodingActionResolved> _allActions = Array.Empty<CodingActionResolved>();
    private IReadOnlyList<CodingActionResolved> _visibleActions = Array.Empty<CodingActionResolved>();
    private IReadOnlyList<CodingActionResolved> _projectActions = Array.Empty<CodingActionResolved>();
    private IReadOnlyList<CodingActionResolved> _globalActions = Array.Empty<CodingActionResolved>();
    private IReadOnlyList<CodingActionRunProgress> _recentRuns = Array.Empty<CodingActionRunProgress>();
    /// <summary>
    /// The single run whose progress is shown. It is replaced only by a progress report or a
    /// RecentRuns entry with the same RunId.
    /// </summary>
    private CodingActionRunProgress? _activeRun;
    private CodingActionAuthoringResult? _authoringResult;

    private string _prompt = "";
    private string? _error;
    private bool _busy;
    private bool _disposed;

    /// <summary>
    /// Case-insensitive, so toggling "abc" and then "ABC" collapses the same entry again.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    private string _tab = "all"; // "all" | "project" | "global"

    protected override async Task OnInitializedAsync()
    {
        // OnChanged is attached to two events. Dispose must detach all three subscriptions, or
        // AppState would keep calling into a discarded page.
        State.ActionsChanged += OnChanged;
        State.ActionRunProgressChanged += OnRunProgress;
        State.Changed += OnChanged;
        await RefreshAsync();
    }

    private void OnRunProgress(CodingActionRunProgress progress)
    {
        if (_disposed)
        {
            return;
        }

        // Progress for any other run is ignored, and with no active run nothing is tracked.
        if (_activeRun is not null && _activeRun.RunId == progress.RunId)
        {
            _activeRun = progress;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    private void OnChanged()
    {
        if (_disposed)
        {
            return;
        }

        // After the lists reload, the active run is fetched again from RecentRuns to get its
        // newest snapshot. If the run is no longer listed, the old snapshot stays.
        _ = InvokeAsync(async () =>
        {
            await RefreshAsync();
            if (_activeRun is not null)
            {
                var fresh = State.ActionRunner.RecentRuns.FirstOrDefault(r => r.RunId == _activeRun.RunId);
                if (fresh is not null)
                {
                    _activeRun = fresh;
                }
            }
            StateHasChanged();
        });
    }

    private async Task RefreshAsync()
    {
        try
        {
            // The listing runs on the thread pool. If it fails, the lists keep their previous
            // contents and only the message is stored. _error is not cleared when a later refresh
            // succeeds.
            _allActions = await Task.Run(() => State.ListActionsAsync());
            _visibleActions = _allActions.Where(a => !a.Hidden).ToArray();
            _projectActions = _allActions.Where(a => a.Scope == CodingActionScope.Project).ToArray();
            _globalActions = _allActions.Where(a => a.Scope == CodingActionScope.Global).ToArray();
            _recentRuns = State.ActionRunner.RecentRuns;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private static string FormatSurfaceLabel(CodingActionPlacementSurface surface) => surface switch
    {
        CodingActionPlacementSurface.Sidebar => "Left panel",
        CodingActionPlacementSurface.ResultsFooter => "End of results",
        CodingActionPlacementSurface.ToolsRail => "Tools rail",
        CodingActionPlacementSurface.AgentTool => "Agent tool",
        _ => surface.ToString()
    };

    private void ToggleExpand(string key)
    {
        // HashSet.Add returns false when the key is already present, so the second call for a key
        // removes it.
        if (!_expanded.Add(key))
        {
            _expanded.Remove(key);
        }
    }

    private void UsePrompt(string text) => _prompt = text;

    private async Task OnPromptKeyDownAsync(KeyboardEventArgs e)
    {
        // Enter only submits a prompt that has some non-blank text.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_prompt))
        {
            await SendToAiAsync();
        }
    }

    private async Task SendToAiAsync()
    {
        var text = _prompt.Trim();
        // The _busy flag stops a second authoring request from starting while one is still
        // running.
        if (text.Length == 0 || _busy)
        {
            return;
        }

        _busy = true;
        _error = null;
        _authoringResult = null;
        // Renders the busy state and clears old results before the await.
        StateHasChanged();

        try
        {
            var result = await State.AuthorActionAsync(text);
            _authoringResult = result;
            // The prompt is cleared only on success, so a failed request leaves the text in place
            // to edit.
            if (result.Success)
            {
                _prompt = "";
            }
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OpenPromptInChatAsync()
    {
        var text = _prompt.Trim();
        if (text.Length == 0 || _busy)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            await OpenSessionWithPromptAsync(text);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Only fills in the prompt and sends nothing. For a project action named Build, the text
    /// begins "Update my project action 'Build' (" followed by its Id and ") so that ".
    /// </summary>
    private void EditWithAiAsync(CodingActionResolved action)
    {
        _prompt = $"Update my {action.Scope.ToString().ToLowerInvariant()} action '{action.Name}' ({action.Id}) so that ";
        _authoringResult = null;
    }

    private Task FixWithAgentAsync(CodingActionRunProgress run) =>
        OpenSessionWithPromptAsync(AppState.BuildFailureHandoffPrompt(run));

    private async Task OpenSessionWithPromptAsync(string prompt)
    {
        // The prompt is queued before the new session is created and the page navigates to it.
        State.QueueActionPrompt(prompt);
        var session = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    }

    private async Task RunActionAsync(CodingActionResolved action, Dictionary<string, string>? args = null, bool bypassApproval = false)
    {
        _error = null;
        var result = await State.RunActionAsync(action, arguments: args, bypassApproval: bypassApproval);
        // If no recent run has the returned RunId, _activeRun becomes null and progress stops
        // being shown.
        _activeRun = State.ActionRunner.RecentRuns.FirstOrDefault(r => r.RunId == result.RunId);
    }

    private async Task ApproveAndRunAsync(CodingActionRunProgress run)
    {
        // Nothing happens unless the run carries both an approval hash and a repository root.
        if (string.IsNullOrEmpty(run.ApprovalSha256) || string.IsNullOrEmpty(run.RepositoryRoot))
        {
            return;
        }

        // The approval is recorded with the run's hash. The action is then loaded again and run
        // with the approval check bypassed.
        await State.ActionStore.ApproveProjectActionAsync(run.RepositoryRoot, run.ActionId, run.ApprovalSha256);
        var resolved = await State.ActionStore.GetAsync(run.ActionId, run.Scope, run.RepositoryRoot);
        if (resolved is not null)
        {
            await RunActionAsync(resolved, null, bypassApproval: true);
        }
    }

    private async Task RunWithInputsAsync((CodingActionRunProgress Run, Dictionary<string, string>? Inputs) submission)
    {
        // The submitted inputs become the run arguments. Approval is not bypassed here.
        var resolved = await State.ActionStore.GetAsync(submission.Run.ActionId, submission.Run.Scope, submission.Run.RepositoryRoot);
        if (resolved is not null)
        {
            await RunActionAsync(resolved, submission.Inputs);
        }
    }

    private Task StopRunAsync(string runId) => State.ActionRunner.StopAsync(runId);

    private async Task ToggleSurfaceAsync(CodingActionResolved action, CodingActionPlacementSurface surface, CodingActionCondition defaultCondition)
    {
        _error = null;
        try
        {
            // Toggling either removes every placement on that surface or adds one. A new placement
            // gets placements.Count as its third argument, for example 2 when two placements
            // already exist.
            var placements = action.EffectivePlacements.ToList();
            if (placements.Any(p => p.Surface == surface))
            {
                placements.RemoveAll(p => p.Surface == surface);
            }
            else
            {
                placements.Add(new CodingActionPlacement(surface, defaultCondition, placements.Count));
            }

            // The first flag is true for project actions and for default-installed actions, and
            // false for other global actions.
            await State.ActionStore.SetPlacementsAsync(action.Id, action.Scope, State.RepositoryRoot, placements, action.Scope == CodingActionScope.Project || action.IsDefaultInstalled, false);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task DeleteActionAsync(CodingActionResolved action)
    {
        _error = null;
        try
        {
            await State.ActionStore.DeleteAsync(action.Id, action.Scope, State.RepositoryRoot);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task RestoreActionAsync(CodingActionResolved action)
    {
        _error = null;
        try
        {
            // Default-installed actions take the placements of a freshly created default
            // build-run-test action. Other actions go back to their definition's placements, and
            // any placement edits are discarded.
            IReadOnlyList<CodingActionPlacement> placements = action.IsDefaultInstalled
                ? CodingActionIds.CreateDefaultBuildRunTest().Placements
                : action.Definition.Placements;
            await State.ActionStore.SetPlacementsAsync(action.Id, action.Scope, State.RepositoryRoot, placements, true, false);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    public void Dispose()
    {
        // Setting the flag first makes handlers that are already queued return without touching
        // the page.
        _disposed = true;
        State.ActionsChanged -= OnChanged;
        State.ActionRunProgressChanged -= OnRunProgress;
        State.Changed -= OnChanged;
    }
}

/*
 * Backs the sidebar: it listens for app-state, action, preference, agent and navigation changes,
 * and on each one it rebuilds the session tree rows. It sorts each session into an attention,
 * waiting or working set, counts running agents and actions, and picks the actions pinned to the
 * sidebar. Overlapping refresh triggers are merged through a shared flag, so a busy period causes
 * one extra pass rather than many parallel ones. A chat-history search runs alongside, with a
 * short debounce and a document cache that any state change clears. Dispose sets a disposed flag
 * that in-flight searches check, cancels any pending search and detaches every handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.Agents;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Agents;
using SydeTor.Coding.History;
using SydeTor.Coding.SelfImprovement;
namespace MileVan.App.Components.Layout;

public partial class Sidebar : IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    private IReadOnlyList<SessionTreeRow> _rows = Array.Empty<SessionTreeRow>();
    private IReadOnlyList<CodingActionResolved> _sidebarActions = Array.Empty<CodingActionResolved>();
    /// <summary>
    /// These three sets are filled in RefreshAsync with a precedence of attention, then waiting,
    /// then working, so a session id lands in at most one of them.
    /// </summary>
    private HashSet<string> _working = new(StringComparer.Ordinal);
    private HashSet<string> _waiting = new(StringComparer.Ordinal);
    private HashSet<string> _attention = new(StringComparer.Ordinal);
    private readonly SidebarSessionTree _tree = new();
    private string _activePath = "";
    private int _runningActionCount;
    private int _runningAgents;
    private string _activeId;
    private string _confirmDeleteId;
    /// <summary>
    /// Refresh coordination flag: 0 is idle, 1 is a pass in progress, and 2 is a pass in progress
    /// with another pass requested.
    /// </summary>
    private int _refreshState;
    /// <summary>
    /// True when the current path is one of the pages grouped under the sidebar's "More" entry.
    /// </summary>
    private bool MoreIsActive => _activePath is "history" or "repository/search" or "peers" or "overview" or "agents" or "supervisor" or "schedules" or "self-improvement";

    private string _searchQuery = "";
    private bool _searching;
    private IReadOnlyList<HistorySearchResult> _searchResults = Array.Empty<HistorySearchResult>();
    /// <summary>
    /// Null until a background search loads history; OnChanged resets it so the next search reloads
    /// fresh documents.
    /// </summary>
    private IReadOnlyList<HistorySessionDocument> _historyCache;
    private CancellationTokenSource _searchDebounce;
    private bool _disposed;

    /// <summary>
    /// Any stored theme other than "light" or "dark", including empty, is treated as "system".
    /// </summary>
    private string Theme => State.Preferences.Current.Theme is "light" or "dark" ? State.Preferences.Current.Theme : "system";
    private string ThemeGlyph => Theme switch { "light" => "☀", "dark" => "☾", _ => "◐" };

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        State.ActionsChanged += OnChanged;
        State.Preferences.Changed += OnChanged;
        State.Agents.Changed += OnAgentsChanged;
        Nav.LocationChanged += OnLocationChanged;
        UpdateLocation();
        // Read AppState/AgentStore off the UI context: the sidebar is the first
        // component awaited, so blocking here would stall the whole shell.
        await RefreshAsync();
    }

    private void UpdateLocation()
    {
        // Drops the query and fragment, then the outer slashes, e.g. "/session/abc?x=1" becomes
        // "session/abc".
        var relative = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/');
        _activePath = relative;
        _activeId = AppNavigation.SessionIdFrom(relative);
    }

    /// <summary>
    /// Marshals onto the component's dispatcher; the returned task is discarded, so failures
    /// surface only through RefreshAsync's own logging.
    /// </summary>
    private void OnLocationChanged(object sender, LocationChangedEventArgs e) => _ = InvokeAsync(async () =>
    {
        UpdateLocation();
        await RefreshAsync();
    });
    private void OnChanged()
    {
        _historyCache = null;
        _ = InvokeAsync(RefreshAsync);
    }

    /// <summary>Case-insensitive title match over the visible tree rows (search
    /// mode uses bounded chat-history search instead of the tree).</summary>
    private IReadOnlyList<SessionTreeRow> FilteredRows(string query)
        => _rows.Where(r => r.Session.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

    private void OnSearchInput(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        _searchQuery = e.Value?.ToString() ?? "";
        // Each keystroke cancels the previous debounced search, so only the latest query can
        // publish results.
        _searchDebounce?.Cancel();
        var trimmed = _searchQuery.Trim();
        if (trimmed.Length == 0)
        {
            _searching = false;
            _searchResults = Array.Empty<HistorySearchResult>();
            return;
        }
        // With history already cached, the search runs synchronously here with no debounce or
        // spinner.
        if (_historyCache is not null)
        {
            _searchResults = ConversationSearch.Search(
                _historyCache,
                new HistorySearchOptions(trimmed) { IncludeResponses = true },
                limit: 30);
            _searching = false;
            return;
        }
        _searching = true;
        // The new source replaces the field so the next keystroke or ClearSearch can cancel this
        // run.
        var cts = _searchDebounce = new CancellationTokenSource();
        _ = RunHistorySearchAsync(trimmed, cts.Token);
    }

    private async Task RunHistorySearchAsync(string query, CancellationToken ct)
    {
        try
        {
            // 180 ms debounce: a newer keystroke within this window cancels the token and ends the
            // run through OperationCanceledException.
            await Task.Delay(180, ct).ConfigureAwait(false);
            var documents = _historyCache
                ?? await Task.Run(() => State.History.LoadAsync(HistoryScope.Everything, ct), ct)
                    .ConfigureAwait(false);
            // A cancelled or disposed run must not overwrite the cache or results of a newer
            // query.
            if (ct.IsCancellationRequested || _disposed) return;
            _historyCache = documents;
            var results = ConversationSearch.Search(
                documents,
                new HistorySearchOptions(query) { IncludeResponses = true },
                limit: 30);
            await InvokeAsync(() =>
            {
                // Checked again on the UI context because the user may have typed a different
                // query while the search was running off-thread.
                if (_disposed || ct.IsCancellationRequested
                    || !string.Equals(_searchQuery.Trim(), query, StringComparison.Ordinal)) return;
                _searchResults = results;
                _searching = false;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Sidebar chat search failed: {ex.Message}");
            // Clears the spinner after a failure; ObjectDisposedException is swallowed in case the
            // renderer goes away between the check and the dispatch.
            if (!_disposed) try { await InvokeAsync(() => { _searching = false; StateHasChanged(); }); } catch (ObjectDisposedException) { }
        }
    }

    private void OnSearchKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && _searchQuery.Length > 0) ClearSearch();
    }

    private void ClearSearch()
    {
        _searchDebounce?.Cancel();
        _searchQuery = "";
        _searching = false;
        _searchResults = Array.Empty<HistorySearchResult>();
    }

    private void OnAgentsChanged() => _ = InvokeAsync(RefreshAsync);

    private async Task RefreshAsync()
    {
        // Only the caller that moves the flag from 0 to 1 runs the loop. Any concurrent caller
        // sets it to 2 and returns, e.g. three events during one pass produce exactly one
        // follow-up pass.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            do
            {
                // Resetting to 1 at the start of each pass means only triggers that arrive during
                // this pass can request another one.
                Interlocked.Exchange(ref _refreshState, 1);
                var root = State.SessionListRoot;
                var sessions = await Task.Run(() => State.Sessions.ObserveListAsync(root));
                _rows = _tree.Rows(sessions, _activeId);

                _working.Clear();
                _waiting.Clear();
                _attention.Clear();
                foreach (var session in sessions)
                {
                    var runner = State.TryGetRunner(session.Id);
                    // Activity is derived only from the runner's running flag, job state, goal and
                    // goal flags, with an empty transcript; a missing runner counts as idle.
                    var activity = SessionActivityView.Create(
                        runner?.IsRunning ?? false,
                        runner?.JobState ?? "Idle",
                        runner?.Goal,
                        Array.Empty<TranscriptEntry>(),
                        null,
                        null,
                        (runner?.IsGoalJob ?? false) || (runner?.HasUnfinishedGoal ?? false),
                        null,
                        null,
                        null);
                    var agent = State.Agents.Get(session.Id);
                    var attentionHandoff = agent?.Handoff?.State is AgentHandoffState.Failed or AgentHandoffState.NeedsUserInput;
                    // Attention outranks waiting, and waiting outranks working; a session with no
                    // agent record counts as working only when its runner activity is busy.
                    if (activity.State == "Needs attention" || attentionHandoff)
                        _attention.Add(session.Id);
                    else if (activity.State is "Waiting to retry" or "Paused" or "Needs your input"
                        || agent?.State == AgentState.Waiting
                        || (agent?.RuntimeStatus?.NeedsInputCount ?? 0) > 0)
                        _waiting.Add(session.Id);
                    else if (agent?.RuntimeStatus?.Activity == AgentActivity.Working || (agent is null && activity.Busy))
                        _working.Add(session.Id);
                }
                // Counts only agents that are running, actively working and have no pending input
                // requests.
                _runningAgents = State.Agents.Snapshot().Count(a => a.State == AgentState.Running && a.RuntimeStatus?.Activity == AgentActivity.Working && a.RuntimeStatus.NeedsInputCount == 0);
                // Read/write counts live in the Actions tab; the sidebar keeps a compact,
                // actionable pinned list instead of a count chip nobody can act on.
                var allActions = await Task.Run(() => State.ListActionsAsync(State.RepositoryRoot));
                // Project-scope actions come first, then sidebar placement order (0 when unset),
                // then name ignoring case.
                _sidebarActions = allActions
                    .Where(a => !a.Hidden && a.FindPlacement(CodingActionPlacementSurface.Sidebar) is not null)
                    .OrderBy(a => a.Scope == CodingActionScope.Project ? 0 : 1)
                    .ThenBy(a => a.FindPlacement(CodingActionPlacementSurface.Sidebar)?.Order ?? 0)
                    .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                _runningActionCount = State.ActionRunner.ActiveRuns.Count(r => r.IsActive);
                StateHasChanged();
                // While any turn runs, this pause limits back-to-back passes. The loop repeats
                // only if another trigger set the flag to 2; otherwise the flag moves from 1 to 0
                // and the loop ends.
                if (State.AnyTurnRunning) await Task.Delay(300);
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Sidebar refresh failed: {ex.Message}");
            // Resetting to idle on failure lets later triggers start a new refresh instead of only
            // marking one as pending.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    private bool IsWorking(string id) => _working.Contains(id);

    private void ToggleCollapsed(string id)
    {
        _tree.Toggle(id);
        // Called without awaiting; if a refresh is already running, this only requests one more
        // pass.
        _ = RefreshAsync();
    }

    private async Task NewSessionAsync()
    {
        // With a project open, creation goes through the new-task page; otherwise a session is
        // created at once and opened.
        if (State.HasProject)
        {
            Nav.NavigateTo("/new-task");
            return;
        }
        var info = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(info.Id));
    }

    private async Task DeleteAsync(string id)
    {
        _confirmDeleteId = null;
        await State.DeleteSessionAsync(id);
        // Drops the deleted id from the saved collapsed set so preferences do not keep ids that no
        // longer exist.
        if (State.Preferences.Current.CollapsedSessionIds.Contains(id))
            State.Preferences.Update(p => p.CollapsedSessionIds.Remove(id));
        // Leaves the deleted session's page by returning home when it was the one open.
        if (_activeId == id) Nav.NavigateTo("/");
    }

    private void CycleTheme()
    {
        // Cycles system to light to dark and back to system.
        var next = Theme switch { "system" => "light", "light" => "dark", _ => "system" };
        State.Preferences.Update(p => p.Theme = next);
    }

    private async Task RunSidebarActionAsync(CodingActionResolved action)
    {
        var completed = await State.RunActionAsync(action, _activeId);
        // Navigates to the actions page only when the run failed, was cancelled or was blocked and
        // no session is open.
        if (completed.Status is CodingActionRunStatus.Failed or CodingActionRunStatus.Cancelled or CodingActionRunStatus.Blocked
            && _activeId is null)
            Nav.NavigateTo("/actions");
    }

    private Task StopSidebarActionAsync(CodingActionResolved action) =>
        State.ActionRunner.StopByActionAsync(action.Id, action.Scope);

    public void Dispose()
    {
        // Set first so that an in-flight search sees it before touching component state.
        _disposed = true;
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        State.Changed -= OnChanged;
        State.ActionsChanged -= OnChanged;
        State.Preferences.Changed -= OnChanged;
        State.Agents.Changed -= OnAgentsChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}

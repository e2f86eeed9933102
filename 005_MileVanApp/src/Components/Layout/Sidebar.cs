/*
 * Renders the application sidebar as a hand-built Blazor render tree: a brand header, the
 * repository picker, navigation links, a new-session button, the open repository's session tree
 * and a footer with agents, schedules, an optional self-improvement link, settings and a theme
 * switch. OnInitializedAsync subscribes to app-state, preference, agent and navigation events, and
 * Dispose removes exactly those handlers. Each change is marshalled through InvokeAsync into
 * RefreshAsync, which reloads the sessions, flattens them into rows that honour collapsed ids, and
 * records which sessions are busy. Rendering reads only the fields cached by the last refresh or
 * location update, never querying sessions itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Agents;

namespace MileVan.App.Components.Layout;

/// <summary>
/// Workspace-aware session navigation: repository picker, the repository's session tree and footer
/// navigation.
/// </summary>
public class Sidebar : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// Flattened session tree from the last refresh; empty until the first pass finishes or when no
    /// repository is open.
    /// </summary>
    private IReadOnlyList<SessionTreeRow> _rows = [];
    /// <summary>
    /// Ids of sessions whose runner is running or whose agent is Running or WaitingForApproval,
    /// compared ordinally.
    /// </summary>
    private HashSet<string> _working = new(StringComparer.Ordinal);
    /// <summary>
    /// Running-agent count seen at the last refresh; OnAgentsChanged compares against it to decide
    /// whether a refresh is worth doing.
    /// </summary>
    private int _runningAgents;
    /// <summary>
    /// Whatever AppNavigation.SessionIdFrom yields for the current path; rows matching it are
    /// marked active and deleting it navigates home.
    /// </summary>
    private string? _activeId;
    /// <summary>
    /// Only one row can show the Delete/Keep confirmation because this single id drives it; setting
    /// it for another row replaces the previous one.
    /// </summary>
    private string? _confirmDeleteId;
    private string _activePath = "";
    /// <summary>
    /// Refresh gate used with Interlocked: 0 idle, 1 a pass is running, 2 a pass is running and
    /// another was requested.
    /// </summary>
    private int _refreshState;

    /// <summary>Effective theme preference; the sidebar's cycle button walks these.</summary>
    private string Theme => State.Preferences.Current.Theme is "light" or "dark" ? State.Preferences.Current.Theme
        : "system";

    /// <summary>
    /// Any theme value other than light or dark, including system, shows the half-circle glyph.
    /// </summary>
    private string ThemeGlyph => Theme switch
    {
        "light" => "☀",
        "dark" => "☾",
        _ => "◐",
    };

    /// <summary>
    /// Handlers are attached before the first refresh, so a change raised during the initial load
    /// sets the gate to 2 and earns a second pass.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        State.Preferences.Changed += OnChanged;
        State.Agents.Changed += OnAgentsChanged;
        Nav.LocationChanged += OnLocationChanged;
        UpdateLocation();
        await RefreshAsync();
    }

    private void UpdateLocation()
    {
        // Query and fragment are cut off and slashes trimmed, so a relative path of
        // "settings/?tab=x" becomes "settings", matching the exact comparisons in the footer.
        var path = Nav.ToBaseRelativePath(Nav.Uri).Split(['?', '#'])[0].Trim('/');
        _activePath = path;
        _activeId = AppNavigation.SessionIdFrom(path);
    }

    /// <summary>
    /// Navigation events are handled through InvokeAsync so the location update and re-render run
    /// on the component's dispatcher.
    /// </summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        => InvokeAsync(() =>
        {
            UpdateLocation();
            StateHasChanged();
        });

    /// <summary>
    /// The returned task is not awaited; RefreshAsync logs its own failures.
    /// </summary>
    private void OnChanged() => InvokeAsync(RefreshAsync);

    /// <summary>Agent updates can arrive often; re-reading sessions for each would repaint
    /// needlessly. Refresh only when the number of running agents changes.</summary>
    private void OnAgentsChanged()
    {
        // Example: a count moving from 2 to 3 triggers a refresh, while progress updates that keep
        // it at 2 do not.
        if (State.Agents.RunningCount != _runningAgents)
        {
            InvokeAsync(RefreshAsync);
        }
    }

    private async Task RefreshAsync()
    {
        // One refresh at a time; requests arriving meanwhile cause one more pass afterwards.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            // Setting 2 rather than queueing means any number of requests during one pass collapse
            // into a single extra pass.
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            // The loop ends when the gate is swapped from 1 back to 0; if a request set it to 2
            // meanwhile, the swap fails and the loop runs again.
            do
            {
                // Resetting to 1 at the start of each pass lets requests that arrive during this
                // pass be detected at the loop's end.
                Interlocked.Exchange(ref _refreshState, 1);

                var root = State.RepositoryRoot;
                // With no repository root the list is empty, so the tree renders no rows.
                var all = root is null
                    ? Array.Empty<WorkspaceSessionInfo>()
                    : await Task.Run(() => State.Sessions.ListAsync(root));
                var collapsed = State.Preferences.Current.CollapsedSessionIds
                    .ToHashSet(StringComparer.Ordinal);
                // collapsed.Contains is passed as the predicate SessionTree.Flatten uses to decide
                // which sessions are folded.
                _rows = SessionTree.Flatten(all, collapsed.Contains);
                // A session counts as working if either its runner reports IsRunning or its agent
                // is running or waiting for approval.
                _working = all
                    .Select(s => s.Id)
                    .Where(id => State.TryGetRunner(id)?.IsRunning == true
                        || State.Agents.Get(id)?.State is AgentState.Running or AgentState.WaitingForApproval)
                    .ToHashSet(StringComparer.Ordinal);
                // Stored after the rows so the next OnAgentsChanged compares against the count
                // this pass rendered.
                _runningAgents = State.Agents.RunningCount;
                StateHasChanged();

                // While a turn runs, pace follow-up passes so frequent changes don't repaint in a tight loop.
                if (State.AnyTurnRunning)
                {
                    // At most one pass every 300 ms while a turn runs, even if changes keep
                    // arriving.
                    await Task.Delay(300);
                }
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception ex)
        {
            // Log and reset so the sidebar recovers at the next change instead of staying frozen.
            DesktopHost.LogToFile($"Sidebar refresh failed: {ex.Message}");
            // Without this reset the gate could stay at 1 or 2 and every later RefreshAsync call
            // would return early.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    private void Open(string id) => Nav.NavigateTo(AppNavigation.SessionUrl(id));

    private bool IsWorking(string id) => _working.Contains(id);

    /// <summary>
    /// Toggles membership in the persisted collapsed set, which the next refresh reads when
    /// flattening.
    /// </summary>
    private void ToggleCollapsed(string id) => State.Preferences.Update(p =>
    {
        // Remove returns false when the id was absent, in which case it is added instead.
        if (!p.CollapsedSessionIds.Remove(id)) p.CollapsedSessionIds.Add(id);
    });

    private async Task NewSessionAsync()
    {
        // Without an open workspace, the button goes to the root page rather than creating a
        // session.
        if (State.Workspace is null)
        {
            Nav.NavigateTo("/");
            return;
        }

        var created = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(created.Id));
    }

    private async Task DeleteAsync(string id)
    {
        // The confirmation is cleared before awaiting the delete so the row stops showing
        // Delete/Keep.
        _confirmDeleteId = null;
        await State.DeleteSessionAsync(id);
        // Stale collapsed ids are removed from preferences only when present, avoiding an update
        // for ids never folded.
        if (State.Preferences.Current.CollapsedSessionIds.Contains(id))
        {
            State.Preferences.Update(p => p.CollapsedSessionIds.Remove(id));
        }

        // If the deleted session was the one on screen, navigation leaves its page for the root.
        if (_activeId == id)
        {
            Nav.NavigateTo("/");
        }
    }

    private void CycleTheme()
    {
        // Cycles system to light to dark to system; since Theme maps unknown values to system, an
        // unexpected stored value next becomes light.
        var next = Theme switch
        {
            "system" => "light",
            "light" => "dark",
            _ => "system",
        };
        State.Preferences.Update(p => p.Theme = next);
    }

    /// <summary>
    /// Returns an empty string when false, so class lists built with it may contain extra spaces.
    /// </summary>
    private static string When(bool condition, string cssClass) => condition ? cssClass : "";

    /// <summary>
    /// Sequence numbers are hard-coded and continue across RenderSessions and RenderFooter: 0-18
    /// here, 19-85 for sessions, 86 between, 87-125 for the footer; new elements need numbers that
    /// keep this ordering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sc-sidebar");
        builder.AddMarkupContent(2, "<div class=\"sc-sidebar__brand\"><img class=\"sc-mark\" src=\"brand/milevan-mark.svg\" alt width=\"22\" height=\"22\"><span>Lanverel Code</span></div>\n\n    ");
        builder.OpenComponent<RepositoryPicker>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n    ");

        builder.OpenElement(5, "a");
        // A prefix match keeps My apps highlighted on any path starting with "apps".
        builder.AddAttribute(6, "class", "sc-sidebar__item " + When(_activePath.StartsWith("apps", StringComparison.Ordinal), "sc-sidebar__item--active"));
        builder.AddAttribute(7, "href", "/apps");
        builder.AddContent(8, "My apps");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.AddMarkupContent(10, "<a class=\"sc-sidebar__item\" href=\"/history\">Search session history</a>\n    ");
        builder.AddMarkupContent(11, "<a class=\"sc-sidebar__item\" href=\"/peers\">Peers</a>\n\n    ");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "sc-btn sc-btn--primary sc-btn--block");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSessionAsync));
        builder.AddAttribute(16, "title", "Ctrl/Cmd+N");
        builder.AddMarkupContent(17, "\n        New session\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n\n    ");

        RenderSessions(builder);
        builder.AddMarkupContent(86, "\n\n    ");
        RenderFooter(builder);

        builder.CloseElement();
    }

    private void RenderSessions(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "sc-sidebar__section sc-sidebar__section--grow");
        builder.AddMarkupContent(21, "<div class=\"sc-sidebar__label\">Sessions</div>");
        // The empty-state message is added, but the tree container below is still emitted with no
        // rows.
        if (State.Workspace is null)
        {
            builder.AddMarkupContent(22, "<div class=\"sc-muted sc-sidebar__item\">Open a repository to see its sessions.</div>");
        }
        else if (_rows.Count == 0)
        {
            builder.AddMarkupContent(23, "<div class=\"sc-muted sc-sidebar__item\">No sessions yet.</div>");
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "role", "tree");
        builder.AddAttribute(26, "aria-label", "Sessions");
        builder.AddAttribute(27, "class", "sc-tree");
        foreach (var row in _rows)
        {
            RenderSessionRow(builder, row);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSessionRow(RenderTreeBuilder builder, SessionTreeRow row)
    {
        var session = row.Session;
        var working = IsWorking(session.Id);
        // Counts busy descendants only for collapsed rows, so hidden working children still mark
        // the parent as running.
        var foldedWorking = row.Collapsed ? row.Descendants.Count(IsWorking) : 0;
        var active = session.Id == _activeId;
        var confirming = _confirmDeleteId == session.Id;
        var independent = State.Agents.Get(session.Id)?.Independent == true;

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "role", "treeitem");
        builder.AddAttribute(30, "aria-level", row.Depth + 1);
        // Null leaves aria-expanded off rows without children.
        builder.AddAttribute(31, "aria-expanded", row.HasChildren ? (row.Collapsed ? "false" : "true") : null);
        builder.AddAttribute(32, "aria-selected", active ? "true" : "false");
        builder.AddAttribute(33, "class", "sc-sidebar__item sc-tree__row "
            + When(row.Depth > 0, "sc-tree__row--child") + " "
            + When(active, "sc-sidebar__item--active") + " "
            + When(working || foldedWorking > 0, "sc-sidebar__item--running") + " "
            + When(confirming, "sc-sidebar__item--confirm"));
        // Depth is exposed as a CSS custom property for indentation styling.
        builder.AddAttribute(34, "style", $"--sc-tree-depth:{row.Depth}");
        // Clicking anywhere on the row opens the session; inner buttons stop propagation to avoid
        // this.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(session.Id)));

        if (row.HasChildren)
        {
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "sc-tree__toggle " + When(row.Collapsed, "sc-tree__toggle--collapsed"));
            // Example: a collapsed row with one child reads "Show 1 agent session"; an expanded
            // one with three reads "Hide 3 agent sessions".
            builder.AddAttribute(39, "title", $"{(row.Collapsed ? "Show" : "Hide")} {row.ChildCount} agent session{(row.ChildCount == 1 ? "" : "s")}");
            builder.AddAttribute(40, "aria-label", $"{(row.Collapsed ? "Expand" : "Collapse")} {session.Title}");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCollapsed(session.Id)));
            // Stops the click from reaching the row, so toggling does not also open the session.
            builder.AddEventStopPropagationAttribute(42, "onclick", true);
            builder.AddMarkupContent(43, "<span class=\"sc-tree__chevron\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(44, "<span class=\"sc-tree__spacer\" aria-hidden=\"true\"></span>");
        }

        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "sc-sidebar__text");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "sc-sidebar__title");
        builder.AddAttribute(49, "title", session.Title);
        builder.AddContent(50, session.Title);
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n                    ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "sc-sidebar__meta");
        builder.OpenElement(54, "span");
        builder.AddContent(55, AppNavigation.RelativeTime(session.LastActivityUtc));
        builder.CloseElement();
        if (independent)
        {
            builder.AddMarkupContent(56, "<span class=\"sc-chip\" title=\"Independent follow-up work an agent started on its own\">follow-up</span>");
        }

        if (row.Collapsed)
        {
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "sc-chip " + When(foldedWorking > 0, "sc-chip--accent"));
            builder.AddAttribute(59, "title", "Folded agent sessions");
            // Example: four folded descendants with two working show "2 working"; with none
            // working they show "+4".
            builder.AddContent(60, foldedWorking > 0 ? $"{foldedWorking} working" : $"+{row.Descendants.Count}");
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(session.LaneName))
        {
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "sc-chip");
            builder.AddContent(63, session.LaneName);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        if (confirming)
        {
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "sc-sidebar__confirm");
            // Clicks inside the confirmation, including Delete and Keep, do not bubble to the
            // row's open handler.
            builder.AddEventStopPropagationAttribute(66, "onclick", true);
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "sc-btn sc-btn--danger sc-btn--sm");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(session.Id)));
            builder.AddContent(71, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                        ");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "sc-btn sc-btn--sm");
            // Keep only clears the pending confirmation; nothing is deleted.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = null; }));
            builder.AddContent(77, "Keep");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "sc-sidebar__action");
            builder.AddAttribute(81, "title", row.HasChildren ? "Delete session and its agent sessions" : "Delete session");
            builder.AddAttribute(82, "aria-label", "Delete session");
            // The first click only arms the confirmation for this row; deletion happens from the
            // Delete button rendered next time.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDeleteId = session.Id; }));
            builder.AddEventStopPropagationAttribute(84, "onclick", true);
            builder.AddMarkupContent(85, "✕");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "sc-sidebar__footer");

        builder.OpenElement(89, "a");
        // Active only on an exact "agents" path; the running style uses the count from the last
        // refresh.
        builder.AddAttribute(90, "class", "sc-sidebar__item " + When(_activePath == "agents", "sc-sidebar__item--active") + " " + When(_runningAgents > 0, "sc-sidebar__item--running"));
        builder.AddAttribute(91, "href", "/agents");
        builder.AddMarkupContent(92, "\n            Agents ");
        if (_runningAgents > 0)
        {
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "sc-chip sc-chip--accent");
            builder.AddContent(95, _runningAgents);
            builder.AddContent(96, " working");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(97, "\n        ");

        builder.OpenElement(98, "a");
        builder.AddAttribute(99, "class", "sc-sidebar__item " + When(_activePath == "schedules", "sc-sidebar__item--active"));
        builder.AddAttribute(100, "href", "/schedules");
        builder.AddContent(101, "Schedules");
        builder.CloseElement();

        var selfImprovement = State.SelfImprovement;
        // The self-improvement link is omitted entirely when the app state has no such service.
        if (selfImprovement is not null)
        {
            builder.OpenElement(102, "a");
            builder.AddAttribute(103, "class", "sc-sidebar__item " + When(_activePath == "self-improvement", "sc-sidebar__item--active") + " " + When(selfImprovement.IsRunning, "sc-sidebar__item--running"));
            builder.AddAttribute(104, "href", "/self-improvement");
            builder.AddMarkupContent(105, "\n                Self-improvement ");
            if (selfImprovement.IsRunning)
            {
                builder.AddMarkupContent(106, "<span class=\"sc-chip sc-chip--accent\">working</span>");
            }

            builder.CloseElement();
        }

        builder.OpenElement(107, "a");
        builder.AddAttribute(108, "class", "sc-sidebar__item " + When(_activePath == "settings", "sc-sidebar__item--active"));
        builder.AddAttribute(109, "href", "/settings");
        builder.AddContent(110, "Settings ");
        builder.OpenElement(111, "span");
        builder.AddAttribute(112, "class", "sc-kbd");
        builder.AddContent(113, PlatformText.SettingsShortcut);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n        ");

        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "type", "button");
        builder.AddAttribute(117, "class", "sc-sidebar__item");
        // Each click advances the stored theme preference; the label and glyph follow from Theme
        // on the next render.
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CycleTheme));
        builder.AddAttribute(119, "title", "Cycle theme: system, light, dark");
        builder.OpenElement(120, "span");
        builder.AddContent(121, ThemeGlyph);
        builder.CloseElement();
        builder.AddContent(122, " ");
        builder.OpenElement(123, "span");
        builder.AddContent(124, "Theme: ");
        builder.AddContent(125, Theme);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Detaches the same four handlers added in OnInitializedAsync so the shared state no longer
    /// calls into this component.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnChanged;
        State.Preferences.Changed -= OnChanged;
        State.Agents.Changed -= OnAgentsChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}

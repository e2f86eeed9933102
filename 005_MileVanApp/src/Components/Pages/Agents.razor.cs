/*
 * Renders the /agents page as a team map of agents, reloading it from the app's shared state. Many
 * triggers funnel into RefreshAsync: the Changed event, a one-second timer while any shown agent
 * is running, the root query parameter, the Active/All buttons, search typing and the Refresh
 * button. RefreshAsync loads session titles and an agent snapshot off the renderer thread and
 * builds a TeamMapView. It then publishes the results to the fields that BuildRenderTree hands to
 * TeamMap. An interlocked state field merges overlapping calls into at most one follow-up pass.
 * Dispose sets a flag that stops in-flight passes from touching the fields after the page is gone.
 */
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Observability;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Components.Pages;

[Route("/agents")]
public class Agents : ComponentBase, IDisposable
{
    /// <summary>
    /// Pairs an agent with the title of the session whose id equals its ParentId; GetValueOrDefault
    /// yields null when no session matches.
    /// </summary>
    private sealed record Row(AgentRecord Agent, string ParentTitle);

    private List<Row> _rows = [];
    /// <summary>
    /// Starts as an empty map with zero counts, so TeamMap has a view to render before the first
    /// refresh completes.
    /// </summary>
    private TeamMapView _map = new([], 0, 0);
    private IReadOnlyDictionary<string, string> _titles = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, IReadOnlyList<AgentModelRoute>> _rootRoutes = new Dictionary<string, IReadOnlyList<AgentModelRoute>>();
    private string? _selectedAgent;
    private bool _disposed;
    private string _search = string.Empty;
    /// <summary>
    /// Starts empty, so the first parameter pass with no root query compares unequal to a null
    /// RootId, refreshes, and stores null.
    /// </summary>
    private string _appliedRoot = string.Empty;
    private bool _all;
    private string? _error;
    /// <summary>
    /// Fires on a thread-pool thread, so its callback reaches the renderer only through OnChanged's
    /// InvokeAsync.
    /// </summary>
    private System.Threading.Timer? _tick;
    // Refresh coalescing state: 0 idle, 1 running, 2 rerun requested.
    private int _refreshState;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AppState State { get; set; } = default!;

    private void SelectAgent(string id) => _selectedAgent = id;

    /// <summary>
    /// Root agent whose team is shown; empty shows all teams.
    /// </summary>
    [SupplyParameterFromQuery(Name = "root")]
    public string? RootId { get; set; }

    /// <summary>
    /// Only a RootId that differs ordinally from the last applied one triggers a reload, so
    /// unrelated parameter passes do not rescan.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        if (string.Equals(_appliedRoot, RootId, StringComparison.Ordinal))
            return Task.CompletedTask;
        _appliedRoot = RootId!;
        return RefreshAsync();
    }

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        // The first tick comes after one second and then every second, but it refreshes only while
        // some displayed row is in the Running state.
        _tick = new System.Threading.Timer(_ =>
        {
            if (_rows.Any(static r => r.Agent.State == AgentState.Running))
                OnChanged();
        }, null, 1000, 1000);
        // Agent initialization is awaited before the first refresh so that Snapshot reads an
        // initialized registry.
        await State.Agents.InitializeAsync();
        await RefreshAsync();
    }

    /// <summary>
    /// Changed and the timer can fire off the renderer's context; InvokeAsync moves RefreshAsync
    /// onto it, and the returned task is discarded.
    /// </summary>
    private void OnChanged() => InvokeAsync(RefreshAsync);

    private void SetFilter(bool all)
    {
        _all = all;
        // Not awaited; RefreshAsync catches and reports its own failures.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_disposed)
            return;

        // Coalesce bursty Changed notifications. If a refresh is already
        // running for this component, mark a newer one pending and return.
        // The in-flight refresh will rerun once it finishes,
        // so we never spawn overlapping scans of the registry.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            do
            {
                if (_disposed)
                    return;

                Interlocked.Exchange(ref _refreshState, 1);
                // Inputs are copied before the background task, so one pass uses consistent
                // values; edits made during the pass request a rerun instead.
                var all = _all;
                var search = _search;
                var rootId = RootId;
                // The list query is network/database-bound; do it off the renderer
                // thread, but keep the rendered state change back on it.
                var loaded = await Task.Run(async () =>
                {
                    var sessions = await State.Sessions.ListAsync();
                    // ToDictionary throws on two sessions with the same Id; the catch below turns
                    // that into the error notice.
                    var titles = sessions.ToDictionary(static s => s.Id, static s => s.Title, StringComparer.Ordinal);
                    var agents = State.Agents.Snapshot();
                    // A non-blank root keeps only agents whose RootId matches ordinally.
                    if (!string.IsNullOrWhiteSpace(rootId))
                        agents = agents.Where(a => a.RootId == rootId).ToArray();
                    // The map owns the activity bound, search, team clustering, and
                    // orphan handling. Reusing it keeps the screen's counts honest.
                    var map = TeamMapView.Build(agents, all, 200, search);
                    // Keyed by each group's root id; a root with no runner gets an empty route
                    // list, and two groups with the same RootId would throw.
                    var rootRoutes = map.Groups.ToDictionary(
                        static g => g.RootId,
                        g => State.TryGetRunner(g.RootId)?.ObservedModelRoutes
                            ?? (IReadOnlyList<AgentModelRoute>)[],
                        StringComparer.Ordinal);
                    return (Titles: titles, Map: map, RootRoutes: rootRoutes);
                });

                // The component may have been disposed during the background await, so nothing is
                // assigned or rendered after that.
                if (_disposed)
                    return;

                _error = null;
                _titles = loaded.Titles;
                _map = loaded.Map;
                _rootRoutes = loaded.RootRoutes;
                // Rows flatten the map's nodes group by group, in the map's order.
                _rows = _map.Groups
                    .SelectMany(static g => g.Nodes)
                    .Select(n => new Row(n.Agent, _titles.GetValueOrDefault(n.Agent.ParentId)))
                    .ToList();
                // The selection survives while its agent is still listed; otherwise it moves to
                // the first row, or to null when nothing is shown.
                if (_selectedAgent is null || !_rows.Any(r => r.Agent.Id == _selectedAgent))
                    _selectedAgent = _rows.FirstOrDefault()?.Agent.Id;
                StateHasChanged();

                // After each pass the loop waits 250 ms before checking for a pending rerun, so a
                // burst of requests in that window costs one extra pass.
                await Task.Delay(250);
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception e)
        {
            if (!_disposed)
            {
                _error = "Team could not refresh. The displayed data may be out of date. Try Refresh team.";
                StateHasChanged();
            }
            DesktopHost.LogToFile("Agents refresh failed: " + e.Message);
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    /// <summary>
    /// Orders agents depth-first for display. Roots are agents whose ParentId is not among the
    /// given ids, newest UpdatedUtc first. Children follow their parent in CreatedUtc order. An
    /// agent rejected by keep is left out, but its children are still walked.
    /// </summary>
    private static IEnumerable<AgentRecord> Order(IReadOnlyList<AgentRecord> agents, Func<string, bool>? keep)
    {
        var byParent = agents.ToLookup(static a => a.ParentId, StringComparer.Ordinal);
        var ids = agents.Select(static a => a.Id).ToHashSet(StringComparer.Ordinal);
        var roots = agents.Where(a => !ids.Contains(a.ParentId)).OrderByDescending(static a => a.UpdatedUtc);
        var result = new List<AgentRecord>();
        foreach (var root in roots)
            Walk(root, 0);
        return result;

        void Walk(AgentRecord agent, int guard)
        {
            // Depths 0 to 16 are emitted; descendants deeper than 16 levels below a root are
            // dropped, which also ends the walk if ids loop back.
            if (guard > 16)
                return;
            if (keep is null || keep(agent.Id))
                result.Add(agent);
            foreach (var child in byParent[agent.Id].OrderBy(static c => c.CreatedUtc))
                Walk(child, guard + 1);
        }
    }

    /// <summary>
    /// Only InvalidOperationException becomes the page error; other exceptions propagate to the
    /// event callback that invoked the stop.
    /// </summary>
    private async Task StopAsync(string id)
    {
        _error = null;
        try
        {
            await State.Agents.CancelAsync(null, id);
        }
        catch (InvalidOperationException e)
        {
            _error = e.Message;
        }
    }

    /// <summary>
    /// A running agent shows its live runtime label, falling back to "Status unknown"; other states
    /// map to fixed words, and unlisted states to their enum name.
    /// </summary>
    private static string StateLabel(AgentRecord agent)
        => agent.State == AgentState.Running
            ? agent.RuntimeStatus?.Label ?? "Status unknown"
            : agent.State switch
            {
                AgentState.Queued => "Waiting",
                AgentState.Running => "Working",
                AgentState.Completed => "Done",
                AgentState.Failed => "Failed",
                AgentState.Cancelled => "Stopped",
                AgentState.Interrupted => "Interrupted",
                _ => agent.State.ToString(),
            };

    /// <summary>
    /// Queued, Cancelled and any other state get no modifier class.
    /// </summary>
    private static string StateChip(AgentState state) => state switch
    {
        AgentState.Running => "sc-chip--accent",
        AgentState.Completed => "sc-chip--ok",
        AgentState.Failed or AgentState.Interrupted => "sc-chip--warn",
        _ => string.Empty,
    };

    /// <summary>
    /// Example: 3,930 s yields "1h 5m", 90 s yields "1m 30s", and 45.9 s yields "45s". Returns null
    /// when the agent never started or when its end precedes its start.
    /// </summary>
    private static string? Elapsed(AgentRecord agent)
    {
        if (agent.StartedUtc is not { } start)
            return null;
        // Unfinished agents are measured against the current UTC time.
        var timeSpan = (agent.FinishedUtc ?? DateTime.UtcNow) - start;
        if (timeSpan < TimeSpan.Zero)
            return null;
        return timeSpan.TotalHours >= 1 ? $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m"
            : timeSpan.TotalMinutes >= 1 ? $"{(int)timeSpan.TotalMinutes}m {timeSpan.Seconds}s"
            : $"{(int)timeSpan.TotalSeconds}s";
    }

    /// <summary>
    /// Longer text is cut to 77 characters plus "...", exactly 80 in total.
    /// </summary>
    private static string Short(string text) => text.Length <= 80 ? text : text[..77] + "...";

    public void Dispose()
    {
        // Set first, so any pass still awaiting sees it and stops before assigning fields or
        // rendering.
        _disposed = true;
        State.Changed -= OnChanged;
        _tick?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants per call site so the renderer's diff can match elements
        // between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Agents - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "sc-topbar");
        builder.AddMarkupContent(9, "<div><h1 class=\"sc-topbar__title\">Agents</h1>\n            <p class=\"sc-topbar__copy\">See your team’s work, as it happens.</p></div>\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sc-topbar__actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        // The button for the current filter gets the primary style; the All button mirrors this on
        // the opposite value.
        builder.AddAttribute(14, "class", "sc-btn " + (_all ? "" : "sc-btn--primary"));
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(false)));
        builder.AddContent(16, "Active");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "sc-btn " + (_all ? "sc-btn--primary" : ""));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(true)));
        builder.AddContent(22, "All");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, _error);
            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "sc-row");
        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "sc-field");
        builder.AddContent(31, "Search agents or starting models");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "sc-input");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_search));
        // Every keystroke stores the text and requests a refresh; the coalescing in RefreshAsync
        // merges fast typing into few passes.
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            _search = value ?? string.Empty;
            return RefreshAsync();
        }, _search));
        // Marks value as updated by this event, so re-rendering does not overwrite text the user
        // is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "sc-btn");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(40, "Refresh");
        builder.CloseElement();
        // Shown only while filtered to one root; following it clears RootId, which
        // OnParametersSetAsync treats as a change.
        if (!string.IsNullOrWhiteSpace(RootId))
            builder.AddMarkupContent(41, "<a class=\"sc-btn\" href=\"/agents\">Show all teams</a>");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n    ");

        // TeamMap gets the current view, titles, routes and selection, and reports selection and
        // stop requests back through the two callbacks.
        builder.OpenComponent<TeamMap>(43);
        builder.AddComponentParameter(44, "View", _map);
        builder.AddComponentParameter(45, "Titles", _titles);
        builder.AddComponentParameter(46, "RootRoutes", _rootRoutes);
        builder.AddComponentParameter(47, "SelectedId", _selectedAgent);
        builder.AddComponentParameter(48, "Select", EventCallback.Factory.Create<string>(this, SelectAgent));
        builder.AddComponentParameter(49, "Stop", EventCallback.Factory.Create<string>(this, StopAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

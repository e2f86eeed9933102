/*
 * A Blazor page at /agents that lists the agents held by State.Agents as an indented tree, each
 * row showing its state, current activity or error, elapsed time, step count, lane, worktree,
 * parent session link, and Stop and Open controls. On start it subscribes to the coordinator's
 * Changed event and starts a one-second timer, and both lead through OnChanged to RefreshAsync on
 * the render dispatcher. RefreshAsync reads the session list and an agent snapshot off the
 * dispatcher, orders them with Order, and swaps in a new _rows list before rendering. Dispose
 * undoes the subscription and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Agents;

namespace MileVan.App.Components.Pages;

[Route("/agents")]
public class Agents : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// False means the Active view: Order then keeps only agents that State.Agents.IsActive
    /// accepts. True shows every agent in the snapshot.
    /// </summary>
    private bool _all;
    /// <summary>
    /// RefreshAsync replaces this with a new list rather than editing it in place, and the timer
    /// callback reads it from another thread.
    /// </summary>
    private List<Row> _rows = new();
    /// <summary>
    /// Set only by StopAsync, and cleared at the start of the next Stop click. It is rendered above
    /// the list.
    /// </summary>
    private string? _error;
    private Timer? _tick;
    // 0 idle, 1 refreshing, 2 refreshing with another pass asked for.
    private int _refreshState;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before InitializeAsync and the first refresh means a change raised during
        // them still triggers a refresh.
        State.Agents.Changed += OnChanged;
        // Fires after one second and then every second on a pool thread. It refreshes only while
        // some row is Working, so running agents get a live elapsed time and an idle page stays
        // quiet.
        _tick = new Timer(_ =>
        {
            if (_rows.Any(r => r.Agent.State == AgentState.Working))
            {
                OnChanged();
            }
        }, null, 1000, 1000);
        await State.Agents.InitializeAsync();
        await RefreshAsync();
    }

    private void OnChanged() =>
        // The coordinator notifies from worker threads. InvokeAsync routes the
        // refresh through the render dispatcher, where StateHasChanged is safe.
        _ = InvokeAsync(RefreshAsync);

    /// <summary>
    /// Runs from the button callbacks. If a refresh is already running, this call only asks for
    /// another pass, and that pass picks up the new _all because each pass reads _all afresh.
    /// </summary>
    private void SetFilter(bool all)
    {
        _all = all;
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // One refresh at a time. Changed fires for every status block, and a
        // refresh takes a moment (it reads the session store too), so without
        // this each refresh starts another one in parallel and the list
        // flickers as they land in turn. A change that lands mid-refresh asks
        // for one more pass afterwards, so the list never shows a stale read.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            // The running loop sees 2 when its pass ends and runs once more. Any number of changes
            // during one pass collapse into that single extra pass.
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            // Each pass ends by trying to swap 1 back to 0. If no change arrived, the swap
            // succeeds and the loop exits. If the state is 2, the swap fails, the loop repeats,
            // and the next pass marks 1 again.
            do
            {
                // Marked at the top of every pass, so only changes arriving after this point ask
                // for yet another pass.
                Interlocked.Exchange(ref _refreshState, 1);
                // Copied so the background work uses one filter value for the whole pass.
                var all = _all;
                // The session read and the tree walk run on the thread pool. The await then
                // resumes in the component's context, so _rows and StateHasChanged are touched
                // there.
                var rows = await Task.Run(async () =>
                {
                    var sessions = await State.Sessions.ListAsync();
                    // Duplicate session Ids make ToDictionary throw, which ends in the catch below
                    // with the state reset to idle.
                    var titles = sessions.ToDictionary(s => s.Id, s => s.Title, StringComparer.Ordinal);
                    // An agent whose ParentId is not a session id gets a null ParentTitle from
                    // GetValueOrDefault.
                    return Order(State.Agents.Snapshot(), all ? null : id => State.Agents.IsActive(id))
                        .Select(a => new Row(a, titles.GetValueOrDefault(a.ParentId)))
                        .ToList();
                });

                _rows = rows;
                StateHasChanged();

                // Let a burst of changes settle before another pass.
                await Task.Delay(250);
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception ex)
        {
            // Best effort: drop back to idle so the next tick can retry.
            DesktopHost.LogToFile("Agents refresh failed: " + ex.Message);
            // Without this reset the state would stay at 1 or 2, and every later call would only
            // ask for another pass and return, so the list would never refresh again.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    // The tree, kept whole and ordered: each parent's children follow it.
    // A child whose parent finished out of band is still shown at the top
    // level rather than disappearing. When the list is filtered, the whole
    // tree is still walked, so a kept child of a dropped parent still shows.
    private static IEnumerable<AgentRecord> Order(
        IReadOnlyList<AgentRecord> agents, Func<string, bool>? keep)
    {
        // The lookup returns an empty sequence for an id with no children, so leaves need no
        // special case.
        var byParent = agents.ToLookup(a => a.ParentId, StringComparer.Ordinal);
        var ids = agents.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var result = new List<AgentRecord>();

        // Roots are agents whose parent is not in this snapshot, such as agents started by a
        // session, taken newest update first.
        foreach (var agent in agents.Where(a => !ids.Contains(a.ParentId))
                     .OrderByDescending(a => a.UpdatedUtc))
        {
            Visit(agent, 0);
        }

        // Pre-order walk: a kept agent is added before its children, so each subtree is listed
        // directly under its parent.
        void Visit(AgentRecord agent, int guard)
        {
            // Stops the walk after 17 levels below a root (guard 0 to 16), and anything deeper is
            // left out of the list.
            if (guard > 16)
            {
                return;
            }

            // The filter only decides inclusion. The walk still descends, so a dropped parent's
            // kept children still appear.
            if (keep is null || keep(agent.Id))
            {
                result.Add(agent);
            }

            // Siblings are listed oldest-created first, while roots are listed newest-updated
            // first.
            foreach (var child in byParent[agent.Id].OrderBy(c => c.CreatedUtc))
            {
                Visit(child, guard + 1);
            }
        }

        return result;
    }

    /// <summary>
    /// Only InvalidOperationException is turned into a visible message, and other exceptions
    /// propagate to the caller. The list is not reloaded here, so it changes only when a later
    /// refresh runs.
    /// </summary>
    private async Task StopAsync(string id)
    {
        _error = null;
        try
        {
            await State.Agents.CancelAsync(agentId: id);
        }
        catch (InvalidOperationException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Any state not listed falls back to its enum name.
    /// </summary>
    private static string StateLabel(AgentState state) => state switch
    {
        AgentState.Pending => "Waiting",
        AgentState.Working => "Working",
        AgentState.Completed => "Done",
        AgentState.Failed => "Failed",
        AgentState.Canceled => "Stopped",
        AgentState.Interrupted => "Interrupted",
        _ => state.ToString()
    };

    /// <summary>
    /// Pending, Canceled and unknown states get the plain chip with no modifier.
    /// </summary>
    private static string StateChip(AgentState state) => state switch
    {
        AgentState.Working => "sc-chip--accent",
        AgentState.Completed => "sc-chip--ok",
        AgentState.Failed or AgentState.Interrupted => "sc-chip--warn",
        _ => ""
    };

    /// <summary>
    /// Measures to FinishedUtc, or to now while still running. It returns null if the agent never
    /// started or the span comes out negative.
    /// </summary>
    private static string? Elapsed(AgentRecord agent)
    {
        var start = agent.StartedUtc;
        if (start is null)
        {
            return null;
        }

        var span = (agent.FinishedUtc ?? DateTime.UtcNow) - start.Value;
        if (span < TimeSpan.Zero)
        {
            return null;
        }

        // Examples: 3725 s gives "1h 2m", 125 s gives "2m 5s", and 42 s gives "42s".
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes}m"
            : span.TotalMinutes >= 1
                ? $"{(int)span.TotalMinutes}m {span.Seconds}s"
                : $"{(int)span.TotalSeconds}s";
    }

    /// <summary>
    /// Keeps at most 80 UTF-16 chars: 77 chars plus "..." is exactly 80.
    /// </summary>
    private static string Short(string text) =>
        text.Length <= 80 ? text : text[..77] + "...";

    /// <summary>
    /// Sequence numbers are fixed per source position, so every row in the loop reuses 36 to 87,
    /// which lets the diffing match rows by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Agents - Lanverel Code")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sc-page");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "sc-topbar");
        builder.AddMarkupContent(7,
            "<div><h1 class=\"sc-topbar__title\">Agents</h1>\n" +
            "<p class=\"sc-topbar__copy\">Agents your sessions started. Open one to watch it work or send it a message.</p></div>\n");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sc-topbar__actions");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        // The highlighted button marks the current filter.
        builder.AddAttribute(12, "class", "sc-btn " + (_all ? "" : "sc-btn--primary"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(false)));
        builder.AddContent(14, "Active");
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "sc-btn " + (_all ? "sc-btn--primary" : ""));
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(true)));
        builder.AddContent(20, "All");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(23, "role", "status");
            builder.AddContent(24, _error);
            builder.CloseElement();
        }

        if (_rows.Count == 0)
        {
            builder.OpenElement(25, "section");
            builder.AddAttribute(26, "class", "sc-card sc-empty");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "sc-empty__title");
            // The empty title reflects the filter, because the Active view can be empty while
            // finished agents exist.
            builder.AddContent(29, _all ? "No agents yet" : "No agents working");
            builder.CloseElement();
            builder.AddMarkupContent(30, " ");
            builder.AddMarkupContent(31,
                "<p class=\"sc-muted\">Ask a session to split work up, for example \"use agents to check each service and fix what fails\". Its agents show here.</p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "section");
            builder.AddAttribute(33, "class", "sc-card");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sc-list");

            foreach (var row in _rows)
            {
                var agent = row.Agent;

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "sc-list__row sc-agent");
                // Indents by (Depth - 1) × 1.25 rem, so Depth 1 gets 0 and Depth 3 gets 2.5rem.
                // The invariant culture keeps a '.' decimal point in the CSS. The depth comes from
                // the record itself, not from the walk in Order.
                builder.AddAttribute(38, "style",
                    "padding-left:" + ((agent.Depth - 1) * 1.25).ToString(CultureInfo.InvariantCulture) + "rem");

                builder.OpenElement(39, "span");
                // The modifier is the lowercased state name, so Working gives
                // sc-agent__dot--working.
                builder.AddAttribute(40, "class", "sc-agent__dot sc-agent__dot--" + agent.State.ToString().ToLowerInvariant());
                builder.AddAttribute(41, "title", StateLabel(agent.State));
                builder.CloseElement();
                builder.AddMarkupContent(42, " ");

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "sc-grow sc-agent__text");

                builder.OpenElement(45, "a");
                builder.AddAttribute(46, "class", "sc-agent__title");
                builder.AddAttribute(47, "href", AppNavigation.SessionUrl(agent.Id));
                builder.AddAttribute(48, "title", agent.Task);
                builder.AddContent(49, agent.Title);
                builder.CloseElement();
                builder.AddMarkupContent(50, " ");

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "sc-agent__meta");

                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "sc-chip " + StateChip(agent.State));
                builder.AddContent(55, StateLabel(agent.State));
                builder.CloseElement();

                // Activity shows only while Working. Otherwise an error shows for any state but
                // Completed, cut to 80 chars with the full text in the tooltip.
                if (!string.IsNullOrEmpty(agent.Activity) && agent.State == AgentState.Working)
                {
                    builder.OpenElement(56, "span");
                    builder.AddContent(57, agent.Activity);
                    builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(agent.Error) && agent.State != AgentState.Completed)
                {
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "title", agent.Error);
                    builder.AddContent(60, Short(agent.Error));
                    builder.CloseElement();
                }

                var elapsed = Elapsed(agent);
                if (elapsed != null)
                {
                    builder.OpenElement(61, "span");
                    builder.AddContent(62, elapsed);
                    builder.CloseElement();
                }

                if (agent.ToolCalls > 0)
                {
                    builder.OpenElement(63, "span");
                    builder.AddContent(64, agent.ToolCalls);
                    builder.AddContent(65, " ");
                    builder.AddContent(66, agent.ToolCalls == 1 ? "step" : "steps");
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(agent.Lane))
                {
                    builder.OpenElement(67, "span");
                    builder.AddContent(68, agent.Lane);
                    builder.CloseElement();
                }

                var worktree = agent.Worktree;
                if (worktree is not null)
                {
                    // HasUncommittedChanges is compared with true, so a null value is treated as
                    // clean.
                    var dirty = worktree.HasUncommittedChanges == true;
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "sc-chip " + (dirty ? "sc-chip--warn" : ""));
                    builder.AddAttribute(71, "title", worktree.Path + (dirty ? " (uncommitted changes)" : ""));
                    builder.AddContent(72, "worktree ");
                    builder.AddContent(73, worktree.Branch);
                    builder.CloseElement();
                }

                // The "from" link appears only for depth-1 agents whose parent matched a session
                // title in this refresh.
                if (agent.Depth == 1 && row.ParentTitle != null)
                {
                    builder.OpenElement(74, "span");
                    builder.AddContent(75, "from ");
                    builder.OpenElement(76, "a");
                    builder.AddAttribute(77, "href", AppNavigation.SessionUrl(agent.ParentId));
                    builder.AddContent(78, row.ParentTitle);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                // Stop is offered only while the agent is not in a terminal state.
                if (!agent.IsTerminal)
                {
                    builder.OpenElement(79, "button");
                    builder.AddAttribute(80, "type", "button");
                    builder.AddAttribute(81, "class", "sc-btn sc-btn--sm");
                    // The lambda captures this iteration's agent, so each button stops its own
                    // row.
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopAsync(agent.Id)));
                    builder.AddContent(83, "Stop");
                    builder.CloseElement();
                }

                builder.OpenElement(84, "a");
                builder.AddAttribute(85, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(86, "href", AppNavigation.SessionUrl(agent.Id));
                builder.AddContent(87, "Open");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One row: the agent, and the title of the session that
    /// started it when its parent is a session.</summary>
    private sealed record Row(AgentRecord Agent, string? ParentTitle);

    public void Dispose()
    {
        // Must run when the page goes away, or Changed keeps calling into the disposed component
        // and the timer keeps firing.
        State.Agents.Changed -= OnChanged;
        _tick?.Dispose();
    }
}

/*
 * Renders a two-pane team workspace: a canvas of agent groups taken from a TeamMapView, and an
 * inspector for the agent whose id matches SelectedId. Each group is one root conversation, shown
 * with its title from Titles, its node count and the last model route from RootRoutes. A
 * TeamMapBranch follows for each node without a parent agent, and each branch receives the group's
 * whole node list. Select and Stop are not handled here; they are passed to the branches and to
 * AgentDetailPanel. Status tiles count shown nodes by TeamMapView.Tone.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MileVan.App.Services;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Observability;

namespace MileVan.App.Components.Shared;

/// <summary>Read-only team visualization with a selectable agent detail panel.</summary>
public class TeamMap : ComponentBase
{
    /// <summary>
    /// Defaults to an empty view with zero totals, so the empty message renders until a view is
    /// passed.
    /// </summary>
    [Parameter, EditorRequired] public TeamMapView View { get; set; } =
        new([], 0, 0);
    /// <summary>Root-conversation titles keyed by root session identifier.</summary>
    [Parameter] public IReadOnlyDictionary<string, string> Titles { get; set; } =
        new Dictionary<string, string>();
    /// <summary>Root-task model selections keyed by root session identifier.</summary>
    [Parameter] public IReadOnlyDictionary<string, IReadOnlyList<AgentModelRoute>> RootRoutes { get; set; } =
        new Dictionary<string, IReadOnlyList<AgentModelRoute>>();
    [Parameter] public string? SelectedId { get; set; }
    [Parameter] public EventCallback<string> Select { get; set; }
    [Parameter] public EventCallback<string> Stop { get; set; }

    /// <summary>
    /// Searches every node of every group; a null SelectedId or one absent from the current view
    /// yields null, and the inspector shows its placeholder.
    /// </summary>
    private AgentRecord? Selected =>
        View.Groups.SelectMany(g => g.Nodes)
            .FirstOrDefault(n => n.Agent.Id == SelectedId)?.Agent;

    /// <summary>
    /// Counts the nodes actually present in the groups, which the "shown" tile displays.
    /// </summary>
    private int VisibleCount => View.Groups.Sum(g => g.Nodes.Count);
    /// <summary>
    /// Walks all nodes on each call, so every tone tile enumerates the whole view once.
    /// </summary>
    private int CountTone(string tone) =>
        View.Groups.SelectMany(g => g.Nodes).Count(n =>
            TeamMapView.Tone(n.Agent) == tone);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-team-workspace");

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "sc-team-canvas");
        builder.AddAttribute(4, "aria-label", "Live team map");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-team-intro");
        builder.AddMarkupContent(7, "<div><div class=\"sc-observe-eyebrow\">Team activity</div><h2>Work at a glance</h2><p>Follow the branches to see who started each agent. Select a card for the full story.</p></div>\n            ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sc-team-stats");
        builder.AddAttribute(10, "aria-label", "Agents shown by status");

        builder.OpenElement(11, "div");
        builder.OpenElement(12, "strong");
        builder.AddContent(13, VisibleCount);
        builder.CloseElement();
        builder.AddMarkupContent(14, "<span>shown</span>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n                ");

        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, CountTone("working"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "<span>working</span>");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n                ");

        builder.OpenElement(21, "div");
        builder.OpenElement(22, "strong");
        // The need-attention tile adds two tones, attention and failed.
        builder.AddContent(23, CountTone("attention") + CountTone("failed"));
        builder.CloseElement();
        builder.AddMarkupContent(24, "<span>need attention</span>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");

        builder.OpenElement(26, "div");
        builder.OpenElement(27, "strong");
        builder.AddContent(28, CountTone("finished"));
        builder.CloseElement();
        builder.AddMarkupContent(29, "<span>turns finished</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The empty message appears only when there are no groups; the stat tiles above still
        // render, all at zero.
        if (View.Groups.Count == 0)
            builder.AddMarkupContent(30, "<div class=\"sc-empty\"><h2>No agents in this view</h2><p>Agents appear here when a chat delegates work. Use All to include earlier work.</p></div>");

        foreach (TeamMapGroup group in View.Groups)
        {
            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "sc-team-group");
            // Keying by RootId lets Blazor match group sections across renders when groups are
            // added, removed or reordered.
            builder.SetKey(group.RootId);

            builder.OpenElement(33, "header");
            builder.AddAttribute(34, "class", "sc-team-root");
            builder.AddMarkupContent(35, "<span class=\"sc-team-root__icon\" aria-hidden=\"true\">✦</span>");

            builder.OpenElement(36, "div");
            builder.AddMarkupContent(37, "<span class=\"sc-observe-eyebrow\">Starting conversation</span>");
            builder.OpenElement(38, "a");
            builder.AddAttribute(39, "href", AppNavigation.SessionUrl(group.RootId));
            // A root missing from Titles falls back to "Starting conversation" before going
            // through GoalProgressView.Text with 160.
            builder.AddContent(40, GoalProgressView.Text(
                Titles.GetValueOrDefault(group.RootId, "Starting conversation"), 160));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "sc-team-root__count");
            builder.AddContent(43, group.Nodes.Count);
            builder.AddContent(44, " ");
            builder.AddContent(45, group.Nodes.Count == 1 ? "agent" : "agents");
            builder.CloseElement();

            // Only the last route in the root's list is shown; a missing key or an empty list
            // yields null and skips the route label.
            AgentModelRoute? route = RootRoutes.GetValueOrDefault(group.RootId)?.LastOrDefault();
            if (route is not null)
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "sc-team-root__route");
                builder.AddContent(48, "Root model: ");
                builder.AddContent(49, GoalProgressView.Text(route.Model, 100));
                builder.AddMarkupContent(50, " · ");
                builder.AddContent(51, TeamMapView.LocationLabel(route.Location));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(52, "\n                ");

            builder.OpenElement(53, "ul");
            builder.AddAttribute(54, "class", "sc-team-nodes");
            builder.AddAttribute(55, "aria-label", "Agents in this team");
            // Only nodes without a parent start a branch; each branch gets its starting node plus
            // the group's whole Nodes list.
            foreach (TeamMapNode node in group.Nodes.Where(n => n.ParentAgentId is null))
            {
                builder.OpenComponent<TeamMapBranch>(56);
                builder.AddComponentParameter(57, "Node", node);
                builder.AddComponentParameter(58, "Nodes", group.Nodes);
                builder.AddComponentParameter(59, "SelectedId", SelectedId);
                // Create(this, Select) wraps the incoming callback with this component as its
                // receiver before passing it down.
                builder.AddComponentParameter(60, "Select", EventCallback.Factory.Create(this, Select));
                // Keying by agent id keeps each branch component instance tied to its agent across
                // re-renders.
                builder.SetKey(node.Agent.Id);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // Example: Total 50 and Hidden 12 render "Showing 38 of 50 agents. 12 agents are outside
        // this bounded view."
        if (View.Hidden > 0)
        {
            builder.OpenElement(61, "p");
            builder.AddAttribute(62, "role", "status");
            builder.AddContent(63, "Showing ");
            builder.AddContent(64, View.Total - View.Hidden);
            builder.AddContent(65, " of ");
            builder.AddContent(66, View.Total);
            builder.AddContent(67, " agents. ");
            builder.AddContent(68, View.Hidden);
            builder.AddContent(69, " agents are outside this bounded view.");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(70, "\n    ");

        builder.OpenElement(71, "aside");
        builder.AddAttribute(72, "class", "sc-agent-inspector");
        builder.AddAttribute(73, "aria-label", "Agent detail panel");
        // Read once into a local so the search over all nodes runs a single time per render.
        AgentRecord? selected = Selected;
        if (selected is not null)
        {
            builder.OpenComponent<AgentDetailPanel>(74);
            builder.AddComponentParameter(75, "Agent", selected);
            builder.AddComponentParameter(76, "Titles", Titles);
            builder.AddComponentParameter(77, "Stop", EventCallback.Factory.Create(this, Stop));
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(78, "<div class=\"sc-empty\"><h2>Choose an agent</h2><p>See its assignment, current state, saved result and report delivery here.</p></div>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}

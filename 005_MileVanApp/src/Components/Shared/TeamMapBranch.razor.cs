/*
 * Renders one agent as a list item holding a selectable button, then renders a nested list of this
 * same component for each node whose ParentAgentId equals the agent's Id. Every level passes the
 * full flat Nodes list, SelectedId and Select callback down unchanged, so the tree is rebuilt from
 * that flat list at each level. Clicking any node, at any depth, reports its agent Id to the one
 * shared callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.Agents;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Observability;

namespace MileVan.App.Components.Shared;

public class TeamMapBranch : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public TeamMapNode Node { get; set; } = null!;

    [Parameter] public IReadOnlyList<TeamMapNode> Nodes { get; set; } = Array.Empty<TeamMapNode>();

    [Parameter] public string? SelectedId { get; set; }

    [Parameter]
    public EventCallback<string> Select { get; set; }

    /// <summary>
    /// Joins the first character of each of the first two space-separated words and uppercases the
    /// result, so "data review bot" gives "DR". A blank title yields an empty string, because
    /// RemoveEmptyEntries leaves no words.
    /// </summary>
    private static string Initials(string title)
    {
        return string.Concat(
            title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
                .Select(s => s[0]))
            .ToUpperInvariant();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var agent = Node.Agent;
        var isSelected = SelectedId == agent.Id;

        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "sc-team-branch");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sc-team-node-slot");
        // Keying the slot by agent Id lets Blazor keep each rendered slot matched to its agent
        // across re-renders.
        builder.SetKey(agent.Id);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", $"sc-team-node sc-team-node--{TeamMapView.Tone(agent)} {(isSelected ? "sc-team-node--selected" : "")}");
        builder.AddAttribute(7, "aria-pressed", isSelected ? "true" : "false");
        // The lambda captures this render's agent Id, so a click reports the agent this button was
        // rendered for.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select.InvokeAsync(agent.Id)));

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "sc-team-node__head");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "sc-team-avatar");
        builder.AddAttribute(13, "aria-hidden", "true");
        builder.AddContent(14, Initials(agent.Title));
        builder.CloseElement();
        builder.OpenElement(15, "strong");
        builder.AddContent(16, GoalProgressView.Text(agent.Title, 160));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "sc-team-node__status");
        builder.AddMarkupContent(20, "<span class=\"sc-team-status-dot\" aria-hidden=\"true\"></span>");
        builder.AddContent(21, TeamMapView.Status(agent));
        builder.CloseElement();

        if (Node.ContextOnly)
        {
            builder.AddMarkupContent(22, "<span class=\"sc-team-node__context\">Team context</span>");
        }

        // A needs-input reason takes precedence. Otherwise activity text appears only when the
        // state and runtime activity are both Working and the text is not blank. Both branches
        // share one class, so at most one activity line is shown.
        var needsInputReason = agent.RuntimeStatus?.NeedsInputReason;
        if (needsInputReason is not null)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "sc-team-node__activity");
            builder.AddContent(25, GoalProgressView.Text(needsInputReason, 180));
            builder.CloseElement();
        }
        else if (agent.State is AgentState.Working && agent.RuntimeStatus?.Activity == AgentActivity.Working && !string.IsNullOrWhiteSpace(agent.Activity))
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "sc-team-node__activity");
            builder.AddContent(28, GoalProgressView.Text(agent.Activity, 180));
            builder.CloseElement();
        }

        // The last entry in ModelRoutes is treated as the current route. With no RuntimeStatus or
        // no routes, the agent's configured Model is shown instead, labelled as the starting
        // model.
        var route = agent.RuntimeStatus?.ModelRoutes.LastOrDefault();
        if (route is not null)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "sc-team-node__model");
            builder.AddContent(31, GoalProgressView.Text(route.Model, 100));
            builder.AddMarkupContent(32, " · ");
            builder.AddContent(33, TeamMapView.LocationLabel(route.Location));
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(agent.Model))
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "sc-team-node__model");
            builder.AddContent(36, "Starting model: ");
            builder.AddContent(37, GoalProgressView.Text(agent.Model, 100));
            builder.CloseElement();
        }

        // Closes the button and then the slot div, so the children list sits inside the li but
        // outside the clickable button.
        builder.CloseElement();
        builder.CloseElement();

        // Each rendered node scans the whole Nodes list for its children, so the total work grows
        // with the square of the node count.
        var children = Nodes.Where(n => n.ParentAgentId == agent.Id).ToList();
        if (children.Count > 0)
        {
            builder.OpenElement(38, "ul");
            builder.AddAttribute(39, "class", "sc-team-children");
            builder.AddAttribute(40, "aria-label", "Agents started by " + GoalProgressView.Text(agent.Title, 160));
            foreach (var child in children)
            {
                // Sequence numbers 41–45 repeat on every loop pass. The SetKey on the child's Id
                // is what lets Blazor tell siblings apart when the order changes.
                builder.OpenComponent<TeamMapBranch>(41);
                builder.AddComponentParameter(42, nameof(Node), child);
                builder.AddComponentParameter(43, nameof(Nodes), Nodes);
                builder.AddComponentParameter(44, nameof(SelectedId), SelectedId);
                builder.AddComponentParameter(45, nameof(Select), Select);
                builder.SetKey(child.Agent.Id);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

/*
 * Renders a detail card for one agent record. It shows the title, a status chip and a notice for
 * pending input or current work, then collapsible sections for the assignment, facts, model route
 * history and saved result, and finally the action controls. Long texts go through
 * GoalProgressView.Text with a length argument chosen per field: 160 for titles, 600 for notices,
 * 4000 for the task and 6000 for the result. The parent supplies the record, a map from session
 * ids to titles for the parent link, and a Stop callback. The panel keeps no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.Agents;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Observability;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

public class AgentDetailPanel : ComponentBase
{
    /// <summary>
    /// Must be set before the first render, because BuildRenderTree reads Agent's members straight
    /// away with no null check.
    /// </summary>
    [Parameter, EditorRequired] public AgentRecord Agent { get; set; } = default!;
    /// <summary>
    /// Maps session ids to display titles. A parent id that is missing from the map shows "Open
    /// parent conversation". It defaults to an empty map so the lookup works when the parent passes
    /// nothing.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string,string> Titles { get; set; } = new Dictionary<string,string>();
    /// <summary>
    /// Receives Agent.Id when the Stop button is clicked. The button is rendered only for agents
    /// that are not terminal.
    /// </summary>
    [Parameter] public EventCallback<string> Stop { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "article");
        __builder.AddAttribute(1, "class", "sc-card sc-agent-detail");
        // Keying the article on Agent.Id makes the renderer discard and rebuild it when a
        // different agent is shown, instead of patching the old element. This keeps DOM state,
        // such as which details sections are open, from carrying over between agents.
        __builder.SetKey(Agent.Id);
        __builder.AddMarkupContent(2, "<div class=\"sc-observe-eyebrow\">Agent details</div>\n    ");
        __builder.OpenElement(3, "h2");
        __builder.AddContent(4, GoalProgressView.Text(Agent.Title, 160));
        __builder.CloseElement();
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "sc-chip");
        __builder.AddContent(7, TeamMapView.Status(Agent));
        __builder.CloseElement();
        if (Agent.State == AgentState.Completed)
        {
            __builder.AddMarkupContent(8, "<p class=\"sc-muted\">This turn finished; the goal may still need more work.</p>");
        }
        // The pattern binds status only when RuntimeStatus is non-null and NeedsInputCount is
        // above 0. Pending input takes priority, so "Current work" shows only when no input is
        // pending, the agent is Running and its activity is WaitingForTool.
        if (Agent.RuntimeStatus is { NeedsInputCount: > 0 } status)
        {
            __builder.AddMarkupContent(9, "<h3>Needs your input</h3>");
            __builder.OpenElement(10, "p");
            __builder.AddContent(11, GoalProgressView.Text(status.NeedsInputReason, 600));
            __builder.CloseElement();
        }
        else if (Agent.State == AgentState.Running && Agent.RuntimeStatus?.Activity == AgentActivity.WaitingForTool)
        {
            __builder.AddMarkupContent(12, "<h3>Current work</h3>");
            __builder.OpenElement(13, "p");
            __builder.AddContent(14, GoalProgressView.Text(Agent.Activity, 600));
            __builder.CloseElement();
        }
        __builder.OpenElement(15, "details");
        __builder.AddAttribute(16, "class", "sc-agent-detail__section");
        __builder.AddMarkupContent(17, "<summary>Assignment</summary>");
        __builder.OpenElement(18, "p");
        __builder.AddAttribute(19, "class", "sc-observe-prose");
        __builder.AddContent(20, GoalProgressView.Text(Agent.Task, 4000));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n    ");
        __builder.OpenElement(22, "details");
        __builder.AddAttribute(23, "class", "sc-agent-detail__section");
        __builder.AddMarkupContent(24, "<summary>Agent information</summary>");
        __builder.OpenElement(25, "dl");
        __builder.AddAttribute(26, "class", "sc-observe-facts");
        __builder.AddMarkupContent(27, "<dt>Parent</dt>");
        __builder.OpenElement(28, "dd");
        __builder.OpenElement(29, "a");
        // The parent link is always rendered, whether or not Titles has an entry for ParentId.
        __builder.AddAttribute(30, "href", AppNavigation.SessionUrl(Agent.ParentId));
        __builder.AddContent(31, GoalProgressView.Text(Titles.GetValueOrDefault(Agent.ParentId, "Open parent conversation"), 160));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\n        ");
        __builder.AddMarkupContent(33, "<dt>Model at start</dt>");
        __builder.OpenElement(34, "dd");
        __builder.AddContent(35, Agent.Model ?? "Not recorded");
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n        ");
        __builder.AddMarkupContent(37, "<dt>Recorded steps</dt>");
        __builder.OpenElement(38, "dd");
        __builder.AddContent(39, Agent.ToolCalls);
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n        ");
        __builder.AddMarkupContent(41, "<dt>Last updated</dt>");
        __builder.OpenElement(42, "dd");
        __builder.AddContent(43, AppNavigation.FullTime(Agent.UpdatedUtc));
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\n        ");
        __builder.AddMarkupContent(45, "<dt>Runtime observation</dt>");
        __builder.OpenElement(46, "dd");
        // The fallback text is shown when RuntimeStatus is null or has no ObservedUtc.
        __builder.AddContent(47, Agent.RuntimeStatus?.ObservedUtc is { } observed
            ? AppNavigation.FullTime(observed)
            : "No current observation");
        __builder.CloseElement();
        // The "Work branch" row appears only when a worktree is recorded.
        if (Agent.Worktree is { } worktree)
        {
            __builder.AddMarkupContent(48, "<dt>Work branch</dt>");
            __builder.OpenElement(49, "dd");
            __builder.AddContent(50, worktree.Branch);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (Agent.Handoff is { } handoff)
        {
            __builder.AddMarkupContent(51, "<h3>Report delivery</h3>");
            __builder.OpenElement(52, "p");
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "sc-chip");
            __builder.AddContent(55, handoff.State);
            __builder.CloseElement();
            __builder.AddContent(56, " ");
            __builder.AddContent(57, handoff.Attempts);
            __builder.AddContent(58, " delivery attempts");
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n        ");
            __builder.OpenElement(60, "p");
            // Attention text is preferred, and Reason is shown only when Attention is null.
            __builder.AddContent(61, GoalProgressView.Text(handoff.Attention ?? handoff.Reason, 600));
            __builder.CloseElement();
        }
        // Null and empty errors show no notice, but whitespace-only text still does.
        if (!string.IsNullOrEmpty(Agent.Error))
        {
            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "sc-notice sc-notice--error");
            __builder.AddContent(64, GoalProgressView.Text(Agent.Error, 800));
            __builder.CloseElement();
        }
        __builder.OpenElement(65, "details");
        __builder.AddAttribute(66, "class", "sc-agent-detail__section");
        __builder.AddMarkupContent(67, "<summary>Model history</summary>\n    ");
        __builder.AddMarkupContent(68, "<p class=\"sc-muted\">Starting choice and the latest 12 route observations in this host are separate. After restart, only the saved last route may be available. This is not token or cost accounting. A locally running CLI can use a cloud model.</p>");
        // The list is rendered only when there is at least one route. A null status, null routes
        // or an empty collection all fall through to the paragraph in the else branch.
        if (Agent.RuntimeStatus?.ModelRoutes is { Count: > 0 } routes)
        {
            __builder.OpenElement(69, "ol");
            __builder.AddAttribute(70, "class", "sc-model-history");
            // Routes are shown in the reverse of their stored order, so if they are appended over
            // time, the most recent comes first.
            foreach (var route in routes.Reverse())
            {
                __builder.OpenElement(71, "li");
                __builder.OpenElement(72, "strong");
                __builder.AddContent(73, GoalProgressView.Text(route.Model, 160));
                __builder.CloseElement();
                __builder.OpenElement(74, "span");
                // Shows the provider, or the lane when Provider is null.
                __builder.AddContent(75, GoalProgressView.Text(route.Provider ?? route.Lane, 80));
                __builder.AddMarkupContent(76, " · ");
                __builder.AddContent(77, TeamMapView.LocationLabel(route.Location));
                __builder.CloseElement();
                __builder.OpenElement(78, "span");
                __builder.AddAttribute(79, "class", "sc-muted");
                __builder.AddContent(80, route.Origin);
                __builder.AddMarkupContent(81, " · ");
                __builder.AddContent(82, AppNavigation.FullTime(route.ObservedUtc));
                __builder.CloseElement();
                // The note is added when the model name contains ":default" in any letter case.
                // For example, both "x:default" and "x:DEFAULT" match.
                if (route.Model.Contains(":default", StringComparison.OrdinalIgnoreCase))
                {
                    __builder.AddMarkupContent(83, "<span class=\"sc-muted\">Default selector; backend model not confirmed.</span>");
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(84, "<p>No fresh runtime route observation. The saved starting model is shown above.</p>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(85, "\n    ");
        __builder.OpenElement(86, "details");
        __builder.AddAttribute(87, "class", "sc-agent-detail__section");
        __builder.AddMarkupContent(88, "<summary>Saved result</summary>\n    ");
        __builder.OpenElement(89, "p");
        __builder.AddAttribute(90, "class", "sc-observe-prose");
        // A null, empty or whitespace-only result shows the placeholder sentence instead of the
        // text.
        __builder.AddContent(91, string.IsNullOrWhiteSpace(Agent.Result) ? "No saved answer yet." : GoalProgressView.Text(Agent.Result, 6000));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(92, "\n    ");
        __builder.OpenElement(93, "div");
        __builder.AddAttribute(94, "class", "sc-row");
        __builder.OpenElement(95, "a");
        __builder.AddAttribute(96, "class", "sc-btn sc-btn--primary");
        __builder.AddAttribute(97, "href", AppNavigation.SessionUrl(Agent.Id));
        __builder.AddContent(98, "Open conversation");
        __builder.CloseElement();
        // Terminal agents get no Stop button. For other agents the click only passes Agent.Id to
        // the Stop callback, and the parent decides what stopping does.
        if (!Agent.IsTerminal)
        {
            __builder.OpenElement(99, "button");
            __builder.AddAttribute(100, "type", "button");
            __builder.AddAttribute(101, "class", "sc-btn");
            __builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stop.InvokeAsync(Agent.Id)));
            __builder.AddContent(103, "Stop agent");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

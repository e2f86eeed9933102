/*
 * Renders the plan as a region above the composer, or renders nothing when the plan has no items
 * and no approval is pending. A collapsible details element holds a summary with the completed
 * count over the total and the current step, followed by an ordered list that gives each item a
 * status mark and a status-specific class. When AwaitingApproval is set, an approval button is
 * added that calls the parent's OnApprove callback. The open state of the list is the only state
 * the component keeps itself.
 */
namespace MileVan.App.Components.Chat;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Planning;

/// <summary>The conversation plan as a compact checklist above the composer.
/// Plan mode promotes the proposal block the turn's plan parser extracted: the
/// mode is the gate, and the client never second-guesses it with its own step
/// heuristics. The collapsed summary carries the count and the working step;
/// the list expands on click.</summary>
public class PlanChecklist : ComponentBase
{
    /// <summary>
    /// Flipped by each toggle event and written back as the open attribute, so a re-render from new
    /// parameters keeps the list as the user left it.
    /// </summary>
    bool _open;

    [Parameter] public ConversationPlan Plan { get; set; } = ConversationPlan.Empty;

    [Parameter] public bool AwaitingApproval { get; set; }

    [Parameter] public bool ApprovalDisabled { get; set; }

    [Parameter] public EventCallback OnApprove { get; set; }

    void Toggle() => _open = !_open;

    /// <summary>
    /// Any status other than InProgress and Completed falls through to the empty circle.
    /// </summary>
    static string Mark(PlanItemStatus status) => status switch
    {
        PlanItemStatus.InProgress => "▸",
        PlanItemStatus.Completed => "✓",
        _ => "○",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With approval pending but zero items, only the approval block below is rendered inside
        // the region.
        if (Plan.Total == 0 && !AwaitingApproval)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-plan");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Plan");
        if (Plan.Total > 0)
        {
            builder.OpenElement(4, "details");
            builder.AddAttribute(5, "class", "sess-plan__list");
            // A false value makes Blazor omit the boolean attribute, so the list renders
            // collapsed.
            builder.AddAttribute(6, "open", _open);
            builder.AddAttribute(7, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, Toggle));
            builder.OpenElement(8, "summary");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "sess-plan__count");
            builder.AddContent(11, "Plan ");
            // The pieces are added separately, so a CompletedCount of 2 and a Total of 5 render as
            // "Plan 2/5".
            builder.AddContent(12, Plan.CompletedCount);
            builder.AddContent(13, "/");
            builder.AddContent(14, Plan.Total);
            builder.CloseElement();
            var current = Plan.Current;
            // When Current is null, the summary shows only the count.
            if (current is not null)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "sess-plan__current");
                builder.AddAttribute(17, "title", current.Content);
                builder.AddContent(18, current.Content);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");
            builder.OpenElement(20, "ol");
            builder.AddAttribute(21, "class", "sess-plan__items");
            foreach (var item in Plan.Items)
            {
                builder.OpenElement(22, "li");
                // The modifier class takes its suffix from ConversationPlanRules.Format, so the
                // styling follows that formatter's text for each status.
                builder.AddAttribute(23, "class", "sess-plan__item sess-plan__item--" + ConversationPlanRules.Format(item.Status));
                // A null value makes Blazor drop the attribute, so only in-progress items carry
                // aria-current="step".
                builder.AddAttribute(24, "aria-current", item.Status == PlanItemStatus.InProgress ? "step" : null);
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "sess-plan__mark");
                builder.AddAttribute(27, "aria-hidden", "true");
                builder.AddContent(28, Mark(item.Status));
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                            ");
                builder.OpenElement(30, "span");
                builder.AddContent(31, item.Content);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        if (AwaitingApproval)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "sess-plan__approve");
            builder.AddMarkupContent(34, "<span class=\"sess-muted\">Plan proposed. Approve to implement it, or keep chatting to refine it.</span>\n                ");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "sess-btn sess-btn--primary");
            // The parent owns the approval; this button only forwards the click, and it is
            // disabled while ApprovalDisabled is true.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnApprove.InvokeAsync()));
            builder.AddAttribute(39, "disabled", ApprovalDisabled);
            builder.AddContent(40, "Approve plan");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/*
 * Renders a repair's progress as a labelled section with a title, an ordered list of steps, a
 * status note, and links to the linked goal and repair session when their ids are present. Each
 * step's State string goes straight into a CSS class modifier and is also shown as text. Only
 * "current" sets aria-current, and "complete" and "attention" choose the dot glyph. The title and
 * note pass through GoalProgressView.Text before display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MileVan.App.Services;
using SydeTor.Coding.Observability;

namespace MileVan.App.Components.Shared;

public class RepairTimeline : ComponentBase
{
    /// <summary>
    /// The parent must set this, because rendering dereferences it without a null check.
    /// </summary>
    [Parameter, EditorRequired]
    public RepairProgressView Progress { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-repair-timeline");
        builder.AddAttribute(2, "aria-label", "Repair progress");

        builder.OpenElement(3, "h3");
        builder.AddContent(4, GoalProgressView.Text(Progress.Title, 200));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");
        builder.AddMarkupContent(6,
            "<p class=\"sc-muted\">Recorded milestones for this repair. Dates between stages are not reconstructed.</p>\n    ");

        builder.OpenElement(7, "ol");
        builder.AddAttribute(8, "class", "sc-repair-track");
        foreach (var step in Progress.Steps)
        {
            builder.OpenElement(9, "li");
            // An unexpected state still produces a class, such as "sc-repair-step--other", with no
            // error.
            builder.AddAttribute(10, "class", "sc-repair-step sc-repair-step--" + step.State);
            // A null value makes Blazor omit the attribute, so only the current step carries
            // aria-current="step".
            builder.AddAttribute(11, "aria-current", step.State == "current" ? "step" : null);

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "sc-repair-step__dot");
            builder.AddAttribute(14, "aria-hidden", "true");
            // "complete" shows a check mark, "attention" shows "!", and every other state shows a
            // hollow circle.
            builder.AddContent(15, step.State == "complete" ? "✓" : step.State == "attention" ? "!" : "○");
            builder.CloseElement();

            builder.AddMarkupContent(16, "\n                ");
            builder.OpenElement(17, "strong");
            builder.AddContent(18, step.Label);
            builder.CloseElement();

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "sc-muted");
            builder.AddContent(21, step.State);
            builder.CloseElement();

            builder.AddMarkupContent(22, "\n                ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "sc-repair-step__explain");
            builder.AddContent(25, step.Detail);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n    ");
        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "role", "status");
        builder.AddContent(29, GoalProgressView.Text(Progress.Note, 1000));
        builder.CloseElement();

        // The goal link appears only when GoalId has a value, and it is built directly from that
        // id.
        if (Progress.GoalId is { } goalId)
        {
            builder.OpenElement(30, "a");
            builder.AddAttribute(31, "class", "sc-btn");
            builder.AddAttribute(32, "href", $"/goals/{goalId}/progress");
            builder.AddContent(33, "Inspect linked goal");
            builder.CloseElement();
        }

        if (Progress.SessionId is { } sessionId)
        {
            builder.OpenElement(34, "a");
            builder.AddAttribute(35, "class", "sc-btn");
            // The session URL comes from AppNavigation.SessionUrl.
            builder.AddAttribute(36, "href", AppNavigation.SessionUrl(sessionId));
            builder.AddContent(37, "Open repair session");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

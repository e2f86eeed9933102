/*
 * Renders one span chip naming a dispatch lane, with an optional running dot, a caller label and
 * the route when it differs from the lane. The parameters feed three computed properties:
 * ShowRoute, DefaultTitle and RootClass. BuildRenderTree reads these properties on every render,
 * so a parameter change alters the markup on the next render.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SydeTor.Chat.Components;

/// <summary>
/// Shows which dispatch route is driving an agent reply. It is only UI: the caller decides
/// when the lane is known. Surfaces that have not reported a lane render nothing.
/// </summary>
public class ChatLaneChip : ComponentBase
{
    [Parameter] public string? Lane { get; set; }
    [Parameter] public string? Route { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool IsRunning { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The route counts as distinct only when it is non-blank and differs ordinally from Lane. For
    /// example, Lane "fast" with Route "fast" hides the route, but Route "Fast" shows it because
    /// the comparison is case-sensitive.
    /// </summary>
    private bool ShowRoute => !string.IsNullOrWhiteSpace(Route)
        && !string.Equals(Route, Lane, StringComparison.Ordinal);

    /// <summary>
    /// This title is used only when Title is null, so an explicitly empty Title string is kept
    /// as-is.
    /// </summary>
    private string? DefaultTitle => ShowRoute ? $"Lane: {Lane} ({Route})" : "Lane";

    private string RootClass => string.IsNullOrWhiteSpace(Class)
        ? "chat-lane-chip"
        : "chat-lane-chip " + Class;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A blank lane renders nothing at all, even when Label, Route or IsRunning are set.
        if (string.IsNullOrWhiteSpace(Lane)) return;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddAttribute(2, "title", Title ?? DefaultTitle);
        // Captured attributes are added after class and title. A splatted class or title therefore
        // comes later and replaces the explicit one.
        builder.AddMultipleAttributes(3, AdditionalAttributes);

        if (IsRunning)
        {
            builder.AddMarkupContent(4, "<span class=\"chat-lane-chip__dot\" aria-hidden=\"true\"></span>");
        }

        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "chat-lane-chip__label");
            builder.AddContent(7, Label);
            builder.CloseElement();
        }

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chat-lane-chip__name");
        builder.AddContent(10, Lane);
        builder.CloseElement();

        if (ShowRoute)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "chat-lane-chip__route");
            builder.AddContent(13, Route);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

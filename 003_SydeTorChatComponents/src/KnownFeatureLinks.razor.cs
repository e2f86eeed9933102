using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

/// <summary>
/// Links on a reply to the product pages the assistant named in its own text.
/// The match is <see cref="ChatKnownFeatureLinks.FindReferenced"/>; this component
/// renders what it found and hands the click to the host.
///
/// It renders nothing when the reply names no known feature, or when no feature list is given.
/// </summary>
public class KnownFeatureLinks : ComponentBase
{
    private IReadOnlyList<ChatKnownFeatureLink> _links = Array.Empty<ChatKnownFeatureLink>();

    /// <summary>The assistant's reply, whose own words select which links are relevant.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string? Text { get; set; }

    /// <summary>What this surface knows how to open.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public IEnumerable<ChatKnownFeatureLink>? Features { get; set; }

    [Microsoft.AspNetCore.Components.Parameter, Microsoft.AspNetCore.Components.EditorRequired]
    public string ProductLabel { get; set; } = "";

    /// <summary>Handles a click on a link; when set, the browser's own navigation is prevented.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public EventCallback<ChatKnownFeatureLink> OnOpen { get; set; }

    /// <summary>Lets a host supply its own mark without this component knowing about it.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public RenderFragment? Icon { get; set; }

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter update; with no Text, no Features or no match the list is
        // empty and nothing renders.
        _links = ChatKnownFeatureLinks.FindReferenced(Text, Features);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_links.Count == 0) return;

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "chat-feature-links");
        // ProductLabel appears in the aria-label, the visible label and each title, so an empty
        // value leaves those phrases incomplete.
        builder.AddAttribute(2, "aria-label", "Related " + ProductLabel + " pages");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "chat-feature-links__label");
        builder.AddContent(5, "Open in ");
        builder.AddContent(6, ProductLabel);
        builder.CloseElement();

        foreach (var link in _links)
        {
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "class", "chat-feature-links__link");
            builder.AddAttribute(9, "href", link.Route);
            builder.AddAttribute(10, "target", "_blank");
            // With target "_blank", this keeps the opened page from reaching back into this window
            // or receiving the referrer.
            builder.AddAttribute(11, "rel", "noopener noreferrer");
            builder.AddAttribute(12, "title", "Open " + link.Label + " in a new " + ProductLabel + " window");
            // Each handler captures its own loop variable, so a click reports the link it was
            // rendered for.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(link)));
            // Default navigation is suppressed only when a host handles OnOpen; without one the
            // href opens a new tab itself.
            builder.AddEventPreventDefaultAttribute(14, "onclick", OnOpen.HasDelegate);
            if (Icon != null)
            {
                builder.AddContent(15, Icon);
            }
            else
            {
                // The fallback arrow is decorative and hidden from screen readers; the link text
                // comes from the label span.
                builder.AddMarkupContent(16, "<span class=\"chat-feature-links__icon\" aria-hidden=\"true\">↗</span>");
            }
            builder.OpenElement(17, "span");
            builder.AddContent(18, link.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/*
 * Renders a control that opens one of several editor targets through the injected IdeIntegration,
 * passing RepositoryRoot along with the chosen target. A null or empty target list renders
 * nothing, a single target renders one button, and several targets render a details/summary
 * dropdown with one menu item per target. Click propagation is stopped on every button and on the
 * dropdown wrapper, so an enclosing clickable element does not also react to these clicks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Ide;

namespace MileVan.App.Components.Shared;

public class OpenInEditorButton : ComponentBase
{
    [Inject] private IdeIntegration Ide { get; set; } = null!;

    [Parameter] public IReadOnlyList<EditorTarget>? Targets { get; set; }
    [Parameter] public string? RepositoryRoot { get; set; }

    private Task OpenAsync(EditorTarget target) => Ide.OpenAsync(target, RepositoryRoot);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var targets = Targets;
        // The pattern rejects both null and an empty list, so in either case the component emits
        // no markup at all.
        if (targets is not { Count: > 0 }) return;

        // A single target gets a plain button whose tooltip is Ide.OpenLabel, a colon and the
        // target's own label.
        if (targets.Count == 1)
        {
            var only = targets[0];
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "sess-editor-btn");
            builder.AddAttribute(3, "title", $"{Ide.OpenLabel}: {only.Label}");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(only)));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddContent(6, Ide.OpenLabel);
            builder.CloseElement();
            return;
        }

        // With several targets the summary reads the open label plus the count, so three targets
        // show the label followed by " (3)".
        builder.OpenElement(7, "details");
        builder.AddAttribute(8, "class", "sess-editor-menu");
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.OpenElement(10, "summary");
        builder.AddAttribute(11, "class", "sess-editor-btn");
        builder.AddAttribute(12, "title", Ide.OpenLabel);
        builder.AddContent(13, Ide.OpenLabel);
        builder.AddContent(14, " (");
        builder.AddContent(15, targets.Count);
        builder.AddContent(16, ")");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sess-editor-menu__list");
        builder.AddAttribute(20, "role", "menu");
        // Each iteration reuses sequence numbers 21 to 28, and the lambda captures that
        // iteration's item, so every menu button opens its own target.
        foreach (var item in targets)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "role", "menuitem");
            builder.AddAttribute(24, "class", "sess-editor-menu__item");
            builder.AddAttribute(25, "title", item.Label);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(item)));
            builder.AddEventStopPropagationAttribute(27, "onclick", true);
            builder.AddContent(28, item.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}

/*
 * Renders one empty span styled as a spinner and labelled "Working" for screen readers, with no
 * parameters or state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MileVan.App.Components.Shared;

/// <summary>Inline loading spinner (pure CSS).</summary>
public class Spinner : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<span class=\"sc-spinner\" aria-label=\"Working\"></span>");
    }
}

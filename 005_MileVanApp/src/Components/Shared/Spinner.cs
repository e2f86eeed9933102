/*
 * Renders one fixed, empty span with the sc-spinner class and a "Working" aria-label as a busy
 * indicator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MileVan.App.Components.Shared;

public class Spinner : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<span class=\"sc-spinner\" aria-label=\"Working\"></span>");
    }
}

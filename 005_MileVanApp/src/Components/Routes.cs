/*
 * Sets up page routing: a Router looks in this assembly for routable components. A matched URL
 * renders through RouteView with MainLayout as the default layout, and focus then moves to the
 * page's first h1. An unmatched URL renders a fixed "Page not found" message inside MainLayout,
 * with a link back to the root.
 */
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components;
using MileVan.App.Components.Layout;

namespace MileVan.App.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Each sequence number is tied to its source position so the renderer can match frames
        // between renders. The numbers must stay unique literals and must not be computed at
        // runtime.
        builder.OpenComponent<Router>(0);
        builder.AddAttribute(1, "AppAssembly", typeof(Routes).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => builder2 =>
        {
            builder2.OpenComponent<RouteView>(3);
            builder2.AddAttribute(4, "RouteData", routeData);
            builder2.AddAttribute(5, "DefaultLayout", typeof(MainLayout));
            builder2.CloseComponent();
            builder2.AddMarkupContent(6, "\n        ");
            builder2.OpenComponent<FocusOnNavigate>(7);
            builder2.AddAttribute(8, "RouteData", routeData);
            // After each navigation, focus goes to the first element matching "h1", so keyboard
            // and screen-reader users start at the page heading.
            builder2.AddAttribute(9, "Selector", "h1");
            builder2.CloseComponent();
        }));
        builder.AddAttribute(10, "NotFound", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<LayoutView>(11);
            builder2.AddAttribute(12, "Layout", typeof(MainLayout));
            builder2.AddAttribute(13, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.AddMarkupContent(14, "<div class=\"sc-page\"><h1>Page not found</h1>\n                <p>That page doesn\'t exist.</p>\n                <a class=\"sc-btn sc-btn--primary\" href=\"/\">Back</a></div>");
            }));
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

/*
 * Declares the app's routing table in code. It hands the router this assembly, and the router
 * finds the routable pages in it. A matched route renders inside the main layout, and focus then
 * moves to the page heading. An unmatched address shows a short "not found" page inside the same
 * layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MileVan.App.Components.Layout;

namespace MileVan.App.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–14 are fixed per source position so the diffing renderer can match
        // frames between renders, and they must stay unique and stable within this method.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        // The outer lambda receives the matched route and returns the fragment that renders it.
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddComponentParameter(4, "RouteData", routeData);
            found.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            found.CloseComponent();
            found.AddMarkupContent(6, "\n        ");
            // After each navigation, FocusOnNavigate puts focus on the first element matching the
            // "h1" selector, so the heading of the new page gets focus.
            found.OpenComponent<FocusOnNavigate>(7);
            found.AddComponentParameter(8, "RouteData", routeData);
            found.AddComponentParameter(9, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.AddAttribute(10, "NotFound", (RenderFragment)(notFound =>
        {
            // LayoutView wraps the not-found markup in MainLayout, so it keeps the same frame that
            // matched pages get from DefaultLayout.
            notFound.OpenComponent<LayoutView>(11);
            notFound.AddComponentParameter(12, "Layout", typeof(MainLayout));
            notFound.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(14, "<div class=\"sc-page\"><h1>Page not found</h1>\n                <p>That page doesn't exist.</p>\n                <a class=\"sc-btn sc-btn--primary\" href=\"/\">Back</a></div>");
            }));
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

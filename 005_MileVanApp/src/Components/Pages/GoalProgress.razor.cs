/*
 * Routable page for one goal's progress: it sets the window title, draws a fixed header, and hands
 * everything else to GoalProgressPanel. The panel gets the goal id from the route, the goal
 * progress reader from AppState, and a title lookup delegate. The page keeps no state of its own
 * beyond the injected AppState.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Coding.Observability;

namespace MileVan.App.Components.Pages;

[Route("/goals/{GoalId:guid}/progress")]
public class GoalProgress : ComponentBase
{
    [Parameter] public Guid GoalId { get; set; }

    [Inject] private AppState App { get; set; } = default!;

    /// <summary>
    /// Passed to the panel as a delegate so it can turn a conversation key into a display title;
    /// the result is null when the session store returns no session for that key.
    /// </summary>
    private async Task<string?> ReadTitleAsync(string conversation, CancellationToken ct) =>
        (await App.Sessions.GetAsync(conversation, ct))?.Title;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants for each call site because Blazor's diff matches
        // frames by them; they must not be computed at run time.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Goal progress - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page");
        builder.AddMarkupContent(7,
            "<header class=\"sc-topbar\"><div><h1 class=\"sc-topbar__title\">Goal progress</h1><p class=\"sc-topbar__copy\">See what happened and what needs you next.</p></div></header>\n    ");

        ICodingGoalProgressReader reader = App.GoalProgressReader;
        builder.OpenComponent<GoalProgressPanel>(8);
        builder.AddComponentParameter(9, "GoalId", GoalId);
        builder.AddComponentParameter(10, "Reader", reader);
        builder.AddComponentParameter(11, "ReadConversationTitle",
            new Func<string, CancellationToken, Task<string?>>(ReadTitleAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

/*
 * Routable agent inbox page, reached either at /goals or at /goals/{id}, with an optional view
 * query value. Each render it first shows an alert for a mailbox connection error and for an email
 * notification error, each only when AppState holds one. It then reads the mailbox and the goal,
 * result and report ledgers from AppState and passes them to GoalInboxPanel. The panel also gets
 * the starting goal, the starting view and a title lookup, and does the actual listing and
 * messaging.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Chat;
using MileVan.App.Services;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Goals;

namespace MileVan.App.Components.Pages;

[Route("/goals")]
[Route("/goals/{GoalId:guid}")]
public class GoalsInbox : ComponentBase
{
    /// <summary>
    /// Null when the page is reached through the plain /goals route; it is passed as InitialGoalId,
    /// so the panel opens with no goal selected in that case.
    /// </summary>
    [Parameter] public Guid? GoalId { get; set; }

    /// <summary>
    /// Optional <c>?view=</c> to open a goal at one panel tab (e.g. <c>results</c>, <c>progress</c>) — makes a
    /// tab deep-linkable/QA-able.
    /// </summary>
    [SupplyParameterFromQuery(Name = "view")]
    public string? View { get; set; }

    [Inject] private AppState App { get; set; } = default!;

    /// <summary>
    /// Same shape as the title lookup on the progress page: null when no session exists for the
    /// conversation key.
    /// </summary>
    private async Task<string?> ReadTitleAsync(string conversation, CancellationToken ct) =>
        (await App.Sessions.GetAsync(conversation, ct))?.Title;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Agent inbox - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page sc-goals-page");
        builder.AddMarkupContent(7,
            "<header class=\"sc-topbar\"><div><h1 class=\"sc-topbar__title\">Agent inbox</h1>\n    <p class=\"sc-topbar__copy\">Message a named agent and follow its replies without interrupting work.</p></div></header>");

        // The is { } pattern binds the error only when it is non-null, so no empty alert is drawn;
        // each alert has its own sequence range (8-11 and 12-15), so both can appear at once
        // without clashing in the diff.
        if (App.GoalMailboxConnectionError is { } mailboxError)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(10, "role", "alert");
            builder.AddContent(11, mailboxError);
            builder.CloseElement();
        }

        if (App.EmailNotificationError is { } emailError)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(14, "role", "alert");
            builder.AddContent(15, emailError);
            builder.CloseElement();
        }

        // Read from AppState on every render rather than cached, so the panel always receives
        // whatever instances AppState currently holds.
        IGoalMailbox mailbox = App.GoalMailbox;
        ICodingGoalLedger ledger = App.GoalLedger;
        IGoalResultLedger results = App.GoalResults;
        IGoalReportLedger reports = App.GoalReports;

        builder.OpenComponent<GoalInboxPanel>(16);
        builder.AddComponentParameter(17, "Mailbox", mailbox);
        builder.AddComponentParameter(18, "Ledger", ledger);
        builder.AddComponentParameter(19, "Results", results);
        builder.AddComponentParameter(20, "Reports", reports);
        builder.AddComponentParameter(21, "InitialGoalId", GoalId);
        builder.AddComponentParameter(22, "InitialView", View);
        builder.AddComponentParameter(23, "ReadConversationTitle",
            new Func<string, CancellationToken, Task<string?>>(ReadTitleAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

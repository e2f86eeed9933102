/*
 * Draws the invitation card to star the project on GitHub from the parameters it receives, and
 * hands both button clicks back to its parent. When Visible is false it renders nothing. Busy
 * disables every button, and an Error adds an alert along with the plain repository address so the
 * user can visit it by hand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.Hosting;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Visual-only GitHub promotion card. It owns no work, storage, or browser policy.
/// </summary>
public class GitHubStarInvitation : ComponentBase
{
    /// <summary>
    /// The host opens this address, and it also appears in the Star button's tooltip and in the
    /// error note.
    /// </summary>
    public const string RepositoryUrl = "https://github.com/velvalix/lanverel-code";

    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public EventCallback OnOpen { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element is opened leaves the render tree empty, so a hidden card
        // takes no space.
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddAttribute(2, "aria-label", "Support Lanverel Code");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(5, "<h2 class=\"sc-card__title\">Finding Lanverel Code useful?</h2>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "sc-btn sc-btn--ghost sc-btn--sm");
        builder.AddAttribute(9, "disabled", Busy);
        builder.AddAttribute(10, "aria-label", "Dismiss GitHub invitation");
        builder.AddAttribute(11, "title", "Don't ask again");
        // The ✕ button and "Don't ask again" both raise the same OnDismiss callback, so either one
        // ends the invitation in the same way.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddMarkupContent(13, "✕");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "<p class=\"sc-card__copy\">A GitHub star helps other developers discover it. It's optional.</p>");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "sc-row");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(20, "disabled", Busy);
        // Showing the destination in the tooltip lets the user see where the button leads before
        // clicking it.
        builder.AddAttribute(21, "title", "Open " + RepositoryUrl);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpen));
        builder.AddContent(23, "Star on GitHub");
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "sc-btn sc-btn--ghost sc-btn--sm");
        builder.AddAttribute(27, "disabled", Busy);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddContent(29, "Don't ask again");
        builder.CloseElement();
        builder.CloseElement();

        // A whitespace-only error counts as no error. When an error is present, the address is
        // printed next to it so the user has a way forward if the browser did not open.
        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, Error);
            builder.CloseElement();
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "sc-note sc-muted");
            builder.AddContent(36, "GitHub: ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "sc-mono");
            builder.AddContent(39, RepositoryUrl);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

/*
 * Renders the web-search settings card by hand through a RenderTreeBuilder: a description with an
 * outside link, a status chip, a masked key input, and Save and Remove buttons. The chip and the
 * Remove button both read _braveConfigured. The input writes _braveKeyInput as the user types, and
 * the buttons call SaveBraveKeyAsync or RemoveBraveKeyAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Components.Pages;

public partial class Settings
{
    // ---- Web search (Brave) ----
    private void BuildWebSearchCard(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that increase through the method, so Blazor's
        // diffing can match each frame across renders.
        builder.OpenElement(982, "section");
        builder.AddAttribute(983, "class", "sc-card");
        builder.AddMarkupContent(984, "<h2 class=\"sc-card__title\">Web search</h2>\n        ");

        builder.OpenElement(985, "p");
        builder.AddAttribute(986, "class", "sc-card__copy");
        builder.AddMarkupContent(987, "\n            Lets API-key models search the web for current information (");
        builder.AddMarkupContent(988, "<span class=\"sc-mono\">web.search</span>) through Brave Search.\n            The key is stored in the protected vault and never shown to the agent.\n            ");
        // The link opens in a new tab, and rel noopener noreferrer stops that page from reaching
        // back to this window.
        builder.OpenElement(989, "a");
        builder.AddAttribute(990, "href", "https://brave.com/search/api/");
        builder.AddAttribute(991, "target", "_blank");
        builder.AddAttribute(992, "rel", "noopener noreferrer");
        builder.AddContent(993, "Get a Brave Search API key");
        builder.CloseElement();
        builder.AddMarkupContent(994, ".\n        ");
        builder.CloseElement();

        builder.AddMarkupContent(995, "\n        ");

        builder.OpenElement(996, "div");
        builder.AddAttribute(997, "class", "sc-row");

        builder.OpenElement(998, "span");
        // Both the chip's class and its label follow _braveConfigured; for example, true gives
        // "sc-chip sc-chip--ok" and "Configured".
        builder.AddAttribute(999, "class", "sc-chip " + (_braveConfigured ? "sc-chip--ok" : "sc-chip--warn"));
        builder.AddContent(1000, _braveConfigured ? "Configured" : "Not configured");
        builder.CloseElement();

        builder.AddMarkupContent(1001, "\n            ");

        builder.OpenElement(1002, "input");
        builder.AddAttribute(1003, "type", "password");
        builder.AddAttribute(1004, "class", "sc-input");
        builder.AddAttribute(1005, "autocomplete", "off");
        builder.AddAttribute(1006, "placeholder", "Paste Brave Search API key");
        builder.AddAttribute(1007, "aria-label", "Brave Search API key");
        builder.AddAttribute(1008, "value", _braveKeyInput);
        // Each keystroke copies the box's value into _braveKeyInput, and a null value becomes an
        // empty string.
        builder.AddAttribute(1009, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => _braveKeyInput = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();

        builder.AddMarkupContent(1010, "\n            ");

        builder.OpenElement(1011, "button");
        builder.AddAttribute(1012, "type", "button");
        builder.AddAttribute(1013, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(1014, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBraveKeyAsync));
        builder.AddContent(1015, "Save");
        builder.CloseElement();

        // Remove appears only once a key is configured, and its fixed sequence numbers keep the
        // diff stable either way.
        if (_braveConfigured)
        {
            builder.OpenElement(1016, "button");
            builder.AddAttribute(1017, "type", "button");
            builder.AddAttribute(1018, "class", "sc-btn sc-btn--sm sc-btn--danger");
            builder.AddAttribute(1019, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveBraveKeyAsync));
            builder.AddContent(1020, "Remove");
            builder.CloseElement();
        }

        // The first CloseElement ends the row div and the second ends the section, balancing the
        // two outer OpenElement calls.
        builder.CloseElement();
        builder.CloseElement();
    }
}

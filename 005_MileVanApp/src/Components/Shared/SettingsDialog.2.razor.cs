/*
 * Renders a settings tile and a native dialog that holds the section's editor. The tile shows only
 * when the filter is blank or found in the title, description and summary, but the dialog element
 * is always rendered, so its element reference exists. Clicking the tile marks the content loaded
 * and requests opening; after the rerender that places ChildContent in the dialog,
 * OnAfterRenderAsync asks JavaScript to open it. Closing asks JavaScript to close the same element
 * and leaves the content loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Shared;

/// <summary>A settings section row that opens its detailed editor in a dialog.</summary>
public class SettingsDialog : ComponentBase
{
    /// <summary>
    /// Captured from the dialog element during rendering, which is why opening waits until after a
    /// render.
    /// </summary>
    private ElementReference _dialog;
    /// <summary>
    /// Never reset once set, so the editor stays mounted and keeps its state across close and
    /// reopen.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// One-shot request consumed by the next OnAfterRenderAsync.
    /// </summary>
    private bool _openAfterRender;

    [Parameter, EditorRequired] public string Id { get; set; } = "";
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";
    [Parameter] public string? Summary { get; set; }
    [Parameter] public string? Filter { get; set; }
    [Parameter] public string? Message { get; set; }
    [Parameter] public bool IsError { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Id should be unique on the page, since it forms both the dialog id and the heading id, such
    /// as "sc-settings-theme-title".
    /// </summary>
    private string DialogId => "sc-settings-" + Id;
    /// <summary>
    /// Example: Filter " zoom " trims to "zoom", which is found case-insensitively in Description
    /// "Theme and zoom", so the tile shows; a null Summary joins as empty text.
    /// </summary>
    private bool Matches => string.IsNullOrWhiteSpace(Filter) || (Title + " " + Description + " " + Summary)
            .Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns without JS work; the event callback rerenders this component after the handler,
    /// which renders the content, and then OnAfterRenderAsync opens the dialog.
    /// </summary>
    private Task OpenAsync()
    {
        // The section is created lazily; render it, then open the dialog on the next pass.
        _loaded = true;
        _openAfterRender = true;
        return Task.CompletedTask;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_openAfterRender)
        {
            // Cleared before the await so renders during or after the call don't reopen the
            // dialog.
            _openAfterRender = false;
            await JS.InvokeVoidAsync("milevan.openDialog", _dialog);
        }
    }

    /// <summary>
    /// Only the browser dialog closes; no rerender is needed because the markup doesn't change.
    /// </summary>
    private Task CloseAsync() => JS.InvokeVoidAsync("milevan.closeDialog", _dialog).AsTask();

    [Inject] private IJSRuntime JS { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The filter hides only the tile; the dialog stays in the markup, so an already open
        // dialog survives filtering.
        if (Matches)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "sc-settings-tile");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            builder.AddAttribute(4, "aria-controls", DialogId);
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "sc-settings-tile__heading");
            builder.AddContent(7, Title);
            builder.AddContent(8, " ");
            builder.AddMarkupContent(9, "<span aria-hidden=\"true\">↗</span>");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n        ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "sc-settings-tile__copy");
            builder.AddContent(13, Description);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(Summary))
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "sc-settings-tile__summary");
                builder.AddContent(16, Summary);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(17, "dialog");
        builder.AddAttribute(18, "id", DialogId);
        builder.AddAttribute(19, "class", "sc-dialog sc-settings-dialog");
        builder.AddAttribute(20, "aria-labelledby", DialogId + "-title");
        builder.AddElementReferenceCapture(21, value => _dialog = value);

        builder.OpenElement(22, "header");
        builder.AddAttribute(23, "class", "sc-settings-dialog__header");
        builder.OpenElement(24, "div");
        builder.OpenElement(25, "h2");
        builder.AddAttribute(26, "id", DialogId + "-title");
        builder.AddContent(27, Title);
        builder.CloseElement();
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "sc-muted");
        builder.AddContent(30, Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "sc-btn");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(36, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "sc-settings-dialog__body");
        // The notice shows even before the editor loads; IsError picks the error or info style.
        if (Message is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "sc-notice " + (IsError ? "sc-notice--error" : "sc-notice--info"));
            builder.AddAttribute(42, "role", "status");
            builder.AddContent(43, Message);
            builder.CloseElement();
        }
        // The editor content is not built until the first open.
        if (_loaded)
        {
            builder.AddContent(44, ChildContent);
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}

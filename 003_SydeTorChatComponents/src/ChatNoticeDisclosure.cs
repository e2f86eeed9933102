/*
 * Renders a collapsed details block holding Text, with a button that copies it through the
 * JavaScript function chatComponents.copyText. The outcome of the last copy is kept in _copyStatus
 * and appears as a status line beside the button on the following render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>A collapsed block of a notice's full text, with a button that copies it.</summary>
public class ChatNoticeDisclosure : ComponentBase
{
    /// <summary>
    /// Stays null until the first copy attempt, so no status line shows before then.
    /// </summary>
    private string? _copyStatus;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The disclosure's label.</summary>
    [Parameter] public string Summary { get; set; } = "Details";

    /// <summary>The text shown and copied.</summary>
    [Parameter] public string Text { get; set; } = "";

    [Parameter] public string CopyLabel { get; set; } = "Copy";

    private async Task CopyAsync()
    {
        bool copied;
        // A JSException from the script counts as a failed copy, so the person sees the fallback
        // message instead of an error.
        try { copied = await JS.InvokeAsync<bool>("chatComponents.copyText", Text); }
        catch (JSException) { copied = false; }
        // The status line shows this message without calling StateHasChanged, because the callback
        // bound to this component triggers a re-render when it completes.
        _copyStatus = copied ? "Copied." : "Copying is not available here; select the text instead.";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blank or whitespace text renders nothing at all, not even the copy button.
        if (string.IsNullOrWhiteSpace(Text)) return;
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "chat-notice__details");
        builder.OpenElement(2, "summary");
        builder.AddContent(3, Summary);
        builder.CloseElement();
        builder.OpenElement(4, "pre");
        builder.AddContent(5, Text);
        builder.CloseElement();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "chat-msg__error-btn chat-msg__error-btn--ghost");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        builder.AddContent(10, CopyLabel);
        builder.CloseElement();
        if (_copyStatus is not null)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "role", "status");
            builder.AddContent(13, _copyStatus);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

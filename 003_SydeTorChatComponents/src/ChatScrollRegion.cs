using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// A transcript that follows the latest message unless the reader has scrolled up to
/// read. A "jump to latest" button offers a way back.
/// </summary>
public class ChatScrollRegion : ComponentBase, IAsyncDisposable
{
    private ElementReference _element;
    private DotNetObjectReference<ChatScrollRegion>? _self;
    private bool _observing;
    private bool _disposed;
    /// <summary>
    /// Starts true so a new transcript follows until the script reports the reader is away from the
    /// bottom.
    /// </summary>
    private bool _following = true;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool AutoFollow { get; set; } = true;
    /// <summary>Identifies the conversation shown; another one starts following its latest message.</summary>
    [Parameter] public string? ConversationKey { get; set; }
    /// <summary>Changes whenever the content changes, so a following reader stays at the bottom.</summary>
    [Parameter] public object? ContentRevision { get; set; }
    [Parameter] public string JumpLabel { get; set; } = "Jump to latest";

    /// <summary>Whether the region follows the newest content (false once the reader scrolled away from the bottom).</summary>
    public bool IsFollowing => _following;

    private string? _conversationSeen;
    private object? _revisionSeen;
    private bool _scrollPending;

    protected override void OnParametersSet()
    {
        if (!string.Equals(ConversationKey, _conversationSeen, StringComparison.Ordinal))
        {
            _conversationSeen = ConversationKey;
            _following = true;
            _scrollPending = true;
        }
        if (!Equals(ContentRevision, _revisionSeen))
        {
            _revisionSeen = ContentRevision;
            _scrollPending = true;
        }
    }

    /// <summary>
    /// Follows the newest transcript growth when the reader has not opted out. A focused send
    /// may force that follow without erasing the reader's last scroll decision.
    /// </summary>
    public async Task ScrollToBottomAsync(bool force = false)
    {
        // Without force, a scroll happens only when AutoFollow is on and the reader is still
        // following; after disposal nothing is scrolled.
        if (_disposed || (!force && (!AutoFollow || !_following))) return;
        if (force && !_following)
        {
            // Force follows the current send without making a side edit merely because
            // the viewer had previously opted out.
            _following = true;
            // Re-render so the jump button disappears as soon as a forced follow resumes.
            StateHasChanged();
        }

        await ChatJs.InvokeVoidAsync(JS, "scrollToBottom", _element, false);
    }

    /// <summary>
    /// The element reference exists only after the first render, so observation starts here rather
    /// than earlier.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_disposed)
        {
            _self = DotNetObjectReference.Create(this);
            _observing = true;
            await ChatJs.InvokeVoidAsync(JS, "observeScroll", _element, _self);
        }
        if (_scrollPending && !_disposed)
        {
            _scrollPending = false;
            await ScrollToBottomAsync();
        }
    }

    [JSInvokable]
    public Task OnScrollState(bool nearBottom)
    {
        // Repeated reports of the same state are dropped, so scroll events do not cause a
        // re-render each time.
        if (_disposed || _following == nearBottom)
        {
            return Task.CompletedTask;
        }

        _following = nearBottom;
        // The script calls in from outside the renderer's context, so the state change is
        // marshalled back.
        return InvokeAsync(StateHasChanged);
    }

    private async Task JumpAsync()
    {
        _following = true;
        await ChatJs.InvokeVoidAsync(JS, "scrollToBottom", _element, false);
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Unobserve only if observation started, and clear the flag before awaiting so a second
        // dispose does not repeat it.
        if (_observing)
        {
            _observing = false;
            await ChatJs.InvokeVoidAsync(JS, "unobserveScroll", _element);
        }

        // The .NET reference is released after the script stops using it.
        _self?.Dispose();
        _self = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-scroll-host");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chat-scroll");
        builder.AddAttribute(4, "tabindex", "-1");
        builder.AddElementReferenceCapture(5, element => _element = element);
        builder.AddContent(6, ChildContent);
        builder.CloseElement();

        // The jump button exists only while the reader has scrolled away.
        if (!_following)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "chat-jump");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpAsync));
            builder.AddMarkupContent(11, "<span aria-hidden=\"true\">↓</span>");
            builder.OpenElement(12, "span");
            builder.AddContent(13, JumpLabel);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

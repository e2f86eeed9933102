using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SydeTor.Chat.Components;

/// <summary>A compact trust/status row that remains a sibling of the answer body.</summary>
public class ChatTrustLine : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A thin wrapper whose class places the row in the message layout; the message bubble
        // supplies its content.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-msg__trust-line");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}

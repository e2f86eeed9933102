using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Files;

namespace MileVan.App.Services;

/// <summary>What the draft-recovery card needs from a chat: whose events it raises, the chat, and how text goes back into its composer.</summary>
public sealed record DraftRecoveryContext(IHandleEvent Owner, string ConversationId, Action<string> Restore);

/// <summary>
/// Offers a chat the composer text that a workspace change dropped from its draft
/// (<see cref="SessionComposerDraftStore.Clear"/>): put it back, or let it go.
/// </summary>
public sealed class ComposerDraftRecovery(SessionComposerDraftStore store)
{
    /// <summary>The card for <paramref name="context"/>'s chat; null when nothing of its draft was dropped.</summary>
    public RenderFragment? Card(DraftRecoveryContext? context)
    {
        if (context is null || store.Recoverable(context.ConversationId) is not { } text) return null;
        return builder =>
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "sess-draft-recovery");
            builder.AddAttribute(2, "role", "status");
            builder.AddContent(3, "An unsent draft was kept when the project changed: ");
            builder.OpenElement(4, "q");
            builder.AddContent(5, text.Length > 120 ? text[..120] + "…" : text);
            builder.CloseElement();
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "sess-btn");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(context.Owner, () =>
            {
                store.Forget(context.ConversationId);
                context.Restore(text);
            }));
            builder.AddContent(10, "Put it back");
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "sess-btn");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(context.Owner, () => store.Forget(context.ConversationId)));
            builder.AddContent(15, "Discard");
            builder.CloseElement();
            builder.CloseElement();
        };
    }
}

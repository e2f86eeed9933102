using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

/// <summary>
/// An out-of-band chat notice: a lane change, a retry, a handoff, a quiet error. These
/// are not agent turns. They render as a low-noise status row rather than as message bubbles.
/// </summary>
public class ChatNotice : ComponentBase
{
    /// <summary>
    /// Last Text and Details seen, so the presentation is rebuilt only when one of them changes.
    /// </summary>
    private string? _textSeen;
    private string? _detailsSeen;
    /// <summary>
    /// Starts empty; OnParametersSet fills it before the first render.
    /// </summary>
    private ChatNoticePresentation _presentation = new("", null);

    /// <summary>
    /// "lane", "handoff", "info", "secret", "warn", "error", "exhausted", "cancelled", "compaction",
    /// or "recovery". Unknown kinds render as "info".
    /// </summary>
    [Parameter] public string Kind { get; set; } = "info";
    [Parameter] public string Text { get; set; } = "";
    [Parameter] public string? Details { get; set; }
    /// <summary>Bold lead-in shown by the recovery notice.</summary>
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Inline recovery actions for the failure this notice reports (Retry / Change provider / Clear
    /// key). Only the recovery notice renders them. Empty by default.
    /// </summary>
    [Parameter] public IReadOnlyList<ChatNoticeAction> Actions { get; set; } = Array.Empty<ChatNoticeAction>();

    /// <summary>
    /// A live recovery line, e.g. <c>"trying EXA… 21s"</c>. Set while the retry loop is countdown to the
    /// next backoff, cleared by a verdict. Only the recovery notice renders it; the others ignore it.
    /// </summary>
    [Parameter] public string? Progress { get; set; }

    /// <summary>
    /// The retry loop is holding on a confirmation. The recovery notice then renders in its soft
    /// style with the blocked icon.
    /// </summary>
    [Parameter] public bool Paused { get; set; }

    /// <summary>
    /// The icon set used for the recovery notice's leading icon. Unset means the cascading set.
    /// </summary>
    [Parameter] public ChatIconSet? Icons { get; set; }

    /// <summary>The nearest <c>ChatIconSet</c> ancestor; a per-notice <see cref="Icons"/> wins.</summary>
    [CascadingParameter] public ChatIconSet? CascadingIcons { get; set; }

    private ChatIconSet? ResolvedIcons => Icons ?? CascadingIcons;

    /// <summary>
    /// Skipping unchanged input avoids re-running ChatNoticePresentation.Create on every parent
    /// re-render.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Text == _textSeen && Details == _detailsSeen) return;
        _textSeen = Text;
        _detailsSeen = Details;
        // A null Text is treated as empty before building the summary.
        _presentation = ChatNoticePresentation.Create(Text ?? "", Details);
    }

    /// <summary>The classes for one action button. Styling stays the kit's; the consumer names intent only.</summary>
    private static string ActionClass(ChatNoticeActionStyle style) => style switch
    {
        ChatNoticeActionStyle.Primary or ChatNoticeActionStyle.Accent or ChatNoticeActionStyle.Flexible => "chat-msg__error-btn chat-msg__error-btn--primary",
        ChatNoticeActionStyle.Ghost => "chat-msg__error-btn chat-msg__error-btn--ghost",
        _ => "chat-msg__error-btn",
    };

    /// <summary>
    /// Kinds are trimmed and matched case-insensitively, with spelling variants folded: " Warning "
    /// becomes "warn" and "canceled" becomes "cancelled".
    /// </summary>
    private string KindClass => (Kind ?? "info").Trim().ToLowerInvariant() switch
    {
        "lane" => "lane",
        "handoff" => "handoff",
        "exhausted" => "exhausted",
        "error" => "error",
        "warn" or "warning" => "warn",
        "cancelled" or "canceled" => "cancelled",
        "compaction" => "compaction",
        "secret" => "secret",
        "recovery" => "recovery",
        _ => "info",
    };

    /// <summary>
    /// "recovery" and "info" both fall to the default glyph here; recovery never uses it because it
    /// renders its own icon from the icon set.
    /// </summary>
    private string Glyph => KindClass switch
    {
        "lane" => "⇄",
        "handoff" => "➜",
        "exhausted" => "⌛",
        "error" => "✗",
        "warn" => "⚠",
        "cancelled" => "⊘",
        "compaction" => "⟲",
        "secret" => "🔑",
        _ => "ℹ",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The recovery kind uses a separate layout with title, progress and action buttons; other
        // kinds never show those parameters.
        if (KindClass == "recovery")
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Paused
                ? "chat-msg__error-inline chat-msg__recovery chat-msg__error-inline--soft"
                : "chat-msg__error-inline chat-msg__recovery");
            builder.AddAttribute(2, "role", "status");
            // Paused picks the blocked icon and soft style, otherwise the retrying icon; the
            // per-notice icon set wins over the cascading one.
            builder.AddContent(3, ChatGlyphs.Resolve(
                Paused ? ChatIcon.RecoveryPaused : ChatIcon.RecoveryFailed,
                "chat-msg__recovery-icon",
                ResolvedIcons));
            builder.AddMarkupContent(4, "\n        ");

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "chat-msg__error-text");
            if (!string.IsNullOrWhiteSpace(Title))
            {
                builder.OpenElement(7, "strong");
                builder.AddAttribute(8, "class", "chat-msg__recovery-title");
                builder.AddContent(9, Title);
                builder.CloseElement();
            }

            // In the recovery layout ChildContent replaces Text, and Text is shown raw, without
            // the summary and details split.
            if (ChildContent is not null)
                builder.AddContent(10, ChildContent);
            else
                builder.AddContent(11, Text);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(Progress))
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "chat-msg__recovery-progress");
                builder.AddContent(14, Progress);
                builder.CloseElement();
            }

            if (Actions.Count > 0)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "chat-msg__error-actions");
                // Every button uses the same sequence numbers; the diff matches buttons by
                // position, so reordering actions re-renders them in place.
                foreach (var action in Actions)
                {
                    builder.OpenElement(17, "button");
                    builder.AddAttribute(18, "type", "button");
                    builder.AddAttribute(19, "class", ActionClass(action.Style));
                    // Binding with this as receiver re-renders the notice after the handler
                    // completes.
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action.OnClick));
                    builder.AddAttribute(21, "disabled", action.Disabled);
                    builder.AddAttribute(22, "title", action.Title);
                    builder.AddContent(23, action.Icon);
                    builder.AddContent(24, " ");
                    builder.AddContent(25, action.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            return;
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "chat-notice chat-notice--" + KindClass);
        // Only error notices use the alert role so they are announced at once; the rest are polite
        // status rows.
        builder.AddAttribute(28, "role", KindClass == "error" ? "alert" : "status");

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "chat-notice__icon");
        builder.AddAttribute(31, "aria-hidden", "true");
        builder.AddContent(32, Glyph);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "chat-notice__main");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "chat-notice__text");
        builder.AddContent(38, _presentation.Summary);
        builder.CloseElement();

        // Details render in a collapsed details element only when the presentation produced some.
        if (!string.IsNullOrWhiteSpace(_presentation.Details))
        {
            builder.OpenElement(39, "details");
            builder.AddAttribute(40, "class", "chat-notice__details");
            builder.AddMarkupContent(41, "<summary>Details</summary>\n                    ");
            builder.OpenElement(42, "pre");
            builder.AddContent(43, _presentation.Details);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}

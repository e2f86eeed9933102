/*
 * Renders one chat message as a div whose classes come from Role, IsStreaming and IsContinuation.
 * The optional fragments follow in a fixed order: attachments, labels, body, trust line, sources,
 * artifacts, child content, actions, then meta. Role decides two things: whether attachments sit
 * above or below the body, and how message text appears. A Body fragment wins. Otherwise user text
 * is shown plain and any other role goes through MarkdownView, with a caret while streaming.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SydeTor.Chat.Components;

/// <summary>
/// One message: speaker label, body (markdown by default), and slots for the things
/// AI-ness adds to a message — inline approval prompts, elicitation cards, diff
/// previews, sources/visualizations, feedback stamps, speak/copy buttons.
/// </summary>
public class ChatMessageBubble : ComponentBase
{
    /// <summary>
    /// Any value other than "user" in any letter case is treated as an assistant message. For
    /// example, "system" yields the chat-msg--assistant class.
    /// </summary>
    [Parameter] public string Role { get; set; } = "assistant";
    /// <summary>Message text: shown as plain text for user messages, rendered as markdown otherwise.</summary>
    [Parameter] public string? Markdown { get; set; }
    [Parameter] public bool IsStreaming { get; set; }
    /// <summary>De-emphasized trailing stamp (timing, token counts).</summary>
    [Parameter] public string? Meta { get; set; }
    /// <summary>A continuation bubble belongs to the same logical answer as the previous assistant bubble.</summary>
    [Parameter] public bool IsContinuation { get; set; }
    [Parameter] public RenderFragment? Body { get; set; }
    /// <summary>Attachment previews. User attachments render above the body, others below it.</summary>
    [Parameter] public RenderFragment? Attachments { get; set; }
    [Parameter] public RenderFragment? ContinuationLabel { get; set; }
    [Parameter] public string SourcesLabel { get; set; } = "Answer sources";
    /// <summary>A small persona/agent label shown above the body.</summary>
    [Parameter] public RenderFragment? AgentLabel { get; set; }
    /// <summary>The route/policy sentence placed below the main answer.</summary>
    [Parameter] public RenderFragment? TrustLine { get; set; }
    [Parameter] public RenderFragment? Sources { get; set; }
    [Parameter] public RenderFragment? Artifacts { get; set; }
    /// <summary>Actions (speak, copy, regenerate) below the message.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private bool IsUser => string.Equals(Role, "user", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A streaming assistant continuation yields "chat-msg chat-msg--assistant chat-msg--streaming
    /// chat-msg--continuation".
    /// </summary>
    private string RootClass =>
        "chat-msg chat-msg--" + (IsUser ? "user" : "assistant")
        + (IsStreaming ? " chat-msg--streaming" : "")
        + (IsContinuation ? " chat-msg--continuation" : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each region keeps fixed sequence numbers so Blazor's diff can match regions across
        // renders. Keep them as constant literals when adding content.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddMultipleAttributes(2, AdditionalAttributes);

        // This check is paired with the !IsUser check further down, so Attachments render exactly
        // once: above the body for users and below it otherwise.
        if (IsUser)
        {
            builder.AddContent(3, Attachments);
        }

        // ContinuationLabel and AgentLabel share the chat-msg__agent class. If both are set, both
        // render, with the continuation label first.
        if (ContinuationLabel is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "chat-msg__agent");
            builder.AddContent(6, ContinuationLabel);
            builder.CloseElement();
        }

        if (AgentLabel is not null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "chat-msg__agent");
            builder.AddContent(9, AgentLabel);
            builder.CloseElement();
        }

        // A Body fragment replaces the text entirely. Markdown is then ignored and no streaming
        // caret is drawn.
        if (Body is not null)
        {
            builder.AddContent(10, Body);
        }
        else if (IsUser)
        {
            // User text is added as escaped plain content. Null or empty text skips the div, but
            // whitespace-only text still renders it.
            if (!string.IsNullOrEmpty(Markdown))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "chat-msg__text");
                builder.AddContent(13, Markdown);
                builder.CloseElement();
            }
        }
        else
        {
            // The assistant path always creates a MarkdownView, even when Markdown is null.
            builder.OpenComponent<MarkdownView>(14);
            builder.AddComponentParameter(15, "Markdown", Markdown);
            builder.AddComponentParameter(16, "Class", "chat-msg__markdown");
            builder.CloseComponent();

            if (IsStreaming)
            {
                builder.AddMarkupContent(17, "<span class=\"chat-msg__caret\" aria-hidden=\"true\"></span>");
            }
        }

        if (TrustLine is not null)
        {
            builder.OpenComponent<ChatTrustLine>(18);
            // The TrustLine fragment is passed through a lambda as ChatTrustLine's ChildContent,
            // which wraps it in a chat-msg__trust-line div.
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(inner => inner.AddContent(20, TrustLine)));
            builder.CloseComponent();
        }

        if (!IsUser)
        {
            builder.AddContent(21, Attachments);
        }

        if (Sources is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "chat-msg__sources");
            // Sources carry the configurable SourcesLabel as their aria-label, while artifacts
            // below use the fixed label "Artifacts".
            builder.AddAttribute(24, "aria-label", SourcesLabel);
            builder.AddContent(25, Sources);
            builder.CloseElement();
        }

        if (Artifacts is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "chat-msg__artifacts");
            builder.AddAttribute(28, "aria-label", "Artifacts");
            builder.AddContent(29, Artifacts);
            builder.CloseElement();
        }

        // ChildContent renders without a wrapper, between artifacts and actions. A null fragment
        // adds nothing.
        builder.AddContent(30, ChildContent);

        if (Actions is not null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "chat-msg__actions");
            builder.AddContent(33, Actions);
            builder.CloseElement();
        }

        // Whitespace-only Meta is skipped. This is stricter than the user-text check above, which
        // only skips null or empty text.
        if (!string.IsNullOrWhiteSpace(Meta))
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "chat-msg__meta");
            builder.AddContent(36, Meta);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

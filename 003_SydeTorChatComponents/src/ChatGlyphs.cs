/*
 * Maps chat icons to small Blazor render fragments, letting an optional host icon set override
 * icons and falling back to built-in text glyphs, a spinner or a chevron. Each built-in fragment
 * is one span marked aria-hidden, carrying a base CSS class plus any caller class. Icons without a
 * built-in mapping render nothing (null).
 */
using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

public static class ChatGlyphs
{
    /// <summary>
    /// A null host, or a host renderer returning null for this icon, falls through to Default, so a
    /// host may override just some icons.
    /// </summary>
    public static RenderFragment? Resolve(ChatIcon icon, string? cssClass, ChatIconSet? host) =>
        host?.Render(icon, cssClass) ?? Default(icon, cssClass);

    public static RenderFragment? Default(ChatIcon icon, string? cssClass) => icon switch
    {
        ChatIcon.ToolRunning or ChatIcon.ReasoningActive => Spinner(cssClass),
        ChatIcon.ToolCompleted or ChatIcon.PermissionApproved => Glyph("✓", cssClass),
        ChatIcon.ToolFailed or ChatIcon.PermissionDenied => Glyph("✗", cssClass),
        ChatIcon.ToolUnknown => Glyph("?", cssClass),
        ChatIcon.Expand => Chevron(false, cssClass),
        ChatIcon.Collapse => Chevron(true, cssClass),
        ChatIcon.Permission or ChatIcon.RecoveryFailed => Glyph("⚠", cssClass),
        ChatIcon.RecoveryPaused => Glyph("⏸", cssClass),
        _ => null,
    };

    private static RenderFragment Glyph(string text, string? cssClass) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", Join("chat-glyph", cssClass));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddContent(3, text);
        builder.CloseElement();
    };

    private static RenderFragment Spinner(string? cssClass) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", Join("chat-spinner", cssClass));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.CloseElement();
    };

    /// <summary>
    /// Both states draw the same ▸ character; open only adds the chat-chevron--open modifier class,
    /// leaving any visual change to CSS.
    /// </summary>
    private static RenderFragment Chevron(bool open, string? cssClass) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", Join(open ? "chat-chevron chat-chevron--open" : "chat-chevron", cssClass));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddContent(3, "▸");
        builder.CloseElement();
    };

    /// <summary>
    /// Blank or whitespace extras are dropped, e.g. Join("chat-glyph", "big") gives "chat-glyph
    /// big" and Join("chat-glyph", " ") gives "chat-glyph".
    /// </summary>
    private static string Join(string baseClass, string? extra) =>
        string.IsNullOrWhiteSpace(extra) ? baseClass : $"{baseClass} {extra}";
}

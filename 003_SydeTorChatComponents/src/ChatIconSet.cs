/*
 * Wraps a caller-supplied icon renderer, rejecting a null delegate at construction; Render
 * forwards directly, and a null result lets ChatGlyphs use its default glyph.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

public sealed class ChatIconSet
{
    private readonly Func<ChatIcon, string?, RenderFragment?> _render;

    public ChatIconSet(Func<ChatIcon, string?, RenderFragment?> render)
    {
        _render = render ?? throw new ArgumentNullException(nameof(render));
    }

    public RenderFragment? Render(ChatIcon icon, string? cssClass) => _render(icon, cssClass);
}

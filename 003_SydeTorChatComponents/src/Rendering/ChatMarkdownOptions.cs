namespace SydeTor.Chat.Rendering;

/// <summary>How chat Markdown is turned into HTML. Compared by value, so equal options do not
/// re-render.</summary>
public sealed record ChatMarkdownOptions
{
    /// <summary>Sanitized, decorated output with links opening separately.</summary>
    public static ChatMarkdownOptions Default { get; } = new();

    /// <summary>Keeps raw HTML blocks and inlines of the Markdown; the sanitizer still runs.</summary>
    public bool AllowRawHtml { get; init; }

    /// <summary>Marks code blocks and wraps tables so the kit's styles and code-block script apply.</summary>
    public bool DecorateBlocks { get; init; } = true;

    /// <summary>Replaces the built-in sanitizer when set.</summary>
    public Func<string, string>? Sanitizer { get; init; }

    /// <summary>Replaces <see cref="ChatLinkHtmlPolicy.OpenLinksSeparately"/> when set.</summary>
    public Func<string, string>? LinkPolicy { get; init; }

    /// <summary>Link prefixes that belong to the host (e.g. "/settings"); they keep navigating in place.</summary>
    public IReadOnlyList<string> HostDeepLinks { get; init; } = [];
}

/*
 * Checks that ChatMarkdown.ToHtml turns Markdown into HTML without script elements, event handlers
 * or script links, first with default options and then with raw HTML allowed.
 */
using SydeTor.Chat.Components;
using SydeTor.Chat.Rendering;

namespace MileVan.Tests.ChatComponents;

public sealed class ChatMarkdownTests
{
    [Fact]
    public void ToHtml_RendersMarkdownWithoutRawHtmlOrUnsafeLinks()
    {
        // One input mixes bold text, a javascript: link, an inline script tag and a fenced code
        // block, so a single call covers each case.
        var html = ChatMarkdown.ToHtml("**bold** [run](javascript:alert(1)) <script>alert(2)</script>\n\n```\ncode\n```");

        Assert.Contains("<strong>bold</strong>", html);
        Assert.Contains("<pre class=\"chat-code\"><code>", html);
        Assert.DoesNotContain("<script", html, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("javascript:", html, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ToHtml_WithRawHtml_RemovesScriptsEventHandlersAndUnsafeUrls()
    {
        // The href spells its scheme with a character reference, so the test expects the link
        // target gone even when the scheme is not written literally.
        var html = ChatMarkdown.ToHtml(
            "<p><a href=\"jav&#x61;script:steal()\" onclick=\"steal()\">link</a> <img src=\"x\" onerror=\"steal()\" alt=\"picture\"></p>\n<script>steal()</script>\n\n<iframe src=\"https://example.test\"></iframe>",
            ChatMarkdownOptions.Default with { AllowRawHtml = true });

        Assert.Contains("link</a>", html);
        Assert.Contains("picture", html);
        Assert.DoesNotContain("steal()", html);
        Assert.DoesNotContain("<img", html);
        Assert.DoesNotContain("<iframe", html);
    }
}

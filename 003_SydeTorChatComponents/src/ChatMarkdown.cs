/*
 * Converts chat Markdown to HTML with Markdig, then strips or neutralizes dangerous markup before
 * the result is rendered. ToHtml picks a pipeline by whether raw HTML is allowed, runs the
 * caller's sanitizer or SanitizeHtml, optionally adds styling hooks to code blocks and tables, and
 * finally applies a link policy. SanitizeHtml reapplies a set of source-generated regular
 * expressions until the text stops changing. Any exception during conversion falls back to
 * HTML-encoded source text.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Markdig;

namespace SydeTor.Chat.Components;

public static partial class ChatMarkdown
{
    /// <summary>
    /// Name alternation shared by both dangerous-tag patterns; matching is case-insensitive and
    /// needs a word boundary after the name.
    /// </summary>
    private const string DangerousNames =
        "script|style|iframe|frame|frameset|object|embed|applet|form|noscript|template|meta|link|base";

    private static readonly MarkdownPipeline Pipeline = WithoutGenericAttributes(MarkdownExtensions.DisableHtml(new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()))
        .Build();

    // Opt-in raw HTML keeps the raw-block/inline extensions. The same untrusted-content
    // sanitizer still runs on the rendered output.
    private static readonly MarkdownPipeline RawHtmlPipeline = WithoutGenericAttributes(new MarkdownPipelineBuilder()
        .UseAdvancedExtensions())
        .Build();

    /// <summary>
    /// Removing the generic-attributes extension stops Markdown syntax such as {.class} from
    /// attaching arbitrary attributes to elements; RemoveAll drops every instance of it.
    /// </summary>
    private static MarkdownPipelineBuilder WithoutGenericAttributes(MarkdownPipelineBuilder builder)
    {
        builder.Extensions.RemoveAll(static extension =>
            extension is Markdig.Extensions.GenericAttributes.GenericAttributesExtension);
        return builder;
    }

    public static string ToHtml(string? markdown) => ToHtml(markdown, ChatMarkdownOptions.Default);

    public static string ToHtml(string? markdown, ChatMarkdownOptions options)
    {
        // Blank input returns an empty string without invoking Markdig.
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;
        options ??= ChatMarkdownOptions.Default;

        try
        {
            var html = Markdig.Markdown.ToHtml(markdown, options.AllowRawHtml ? RawHtmlPipeline : Pipeline);
            // A caller sanitizer replaces SanitizeHtml entirely; it does not run in addition to
            // it.
            var safeHtml = options.Sanitizer is { } sanitizer ? sanitizer(html) : SanitizeHtml(html);
            // Decoration runs after sanitizing, so its added classes and wrapper div are never
            // touched by the sanitizer; it only matches the exact text "<pre><code", "<table>" and
            // "</table>".
            if (options.DecorateBlocks)
            {
                safeHtml = safeHtml
                    .Replace("<pre><code", "<pre class=\"chat-code\"><code", StringComparison.Ordinal)
                    .Replace("<table>", "<div class=\"chat-table-wrap\"><table>", StringComparison.Ordinal)
                    .Replace("</table>", "</table></div>", StringComparison.Ordinal);
            }
            return options.LinkPolicy is { } linkPolicy ? linkPolicy(safeHtml) : ChatLinkHtmlPolicy.OpenLinksSeparately(safeHtml, options.HostDeepLinks);
        }
        catch
        {
            // On any exception the original Markdown is returned HTML-encoded, so it shows as
            // literal text instead of markup.
            return WebUtility.HtmlEncode(markdown);
        }
    }

    /// <summary>
    /// Defense in depth for model/user text rendered through Blazor Markup. Unsafe elements
    /// are removed and unsafe URL-bearing attributes neutralized without discarding the surrounding text.
    /// </summary>
    public static string SanitizeHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;

        var output = html;
        // Several passes are used because removing one match can join surrounding text into a new
        // match; the loop is capped at six passes, after which the current output is returned as
        // is.
        for (int pass = 0; pass < 6; pass++)
        {
            var next = output;
            // Paired removal runs first so a dangerous element's content goes with it; the loose
            // pass then removes unpaired opening or closing tags, keeping text between them.
            next = DangerousPairedTag().Replace(next, string.Empty);
            next = DangerousLooseTag().Replace(next, string.Empty);
            next = ImageTag().Replace(next, static match => ImageToAltText(match));
            // Each matched handler, including its leading separator, becomes a single space so the
            // remaining attributes stay apart.
            next = EventHandlerAttribute().Replace(next, " ");
            next = StyleAttribute().Replace(next, " ");
            next = UrlAttribute().Replace(next, static match => NeutralizeUrlAttribute(match));
            if (string.Equals(next, output, StringComparison.Ordinal)) break;
            output = next;
        }
        return output;
    }

    private static string ImageToAltText(Match match)
    {
        // Uses the first alt attribute from whichever quoting group matched, e.g. <img src=x
        // alt="cat"> becomes cat; an image without alt disappears.
        var alt = AltAttribute().Match(match.Value);
        return alt.Success
            ? (alt.Groups["d"].Success ? alt.Groups["d"].Value : alt.Groups["s"].Success ? alt.Groups["s"].Value : alt.Groups["u"].Value)
            : string.Empty;
    }

    private static string NeutralizeUrlAttribute(Match match)
    {
        // Decode twice so an entity-obfuscated scheme such as jav&amp;#x61;script cannot slip
        // through while the browser later renders an ordinary href.
        var raw = match.Groups["d"].Success ? match.Groups["d"].Value
            : match.Groups["s"].Success ? match.Groups["s"].Value
            : match.Groups["u"].Value;
        // After decoding, every character up to space plus non-breaking and zero-width spaces is
        // removed, so "java script:" or a leading tab still reads as "javascript:".
        var value = new string(
            WebUtility.HtmlDecode(WebUtility.HtmlDecode(raw
                .Replace("&colon;", ":", StringComparison.OrdinalIgnoreCase)
                .Replace("&Tab;", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("&NewLine;", string.Empty, StringComparison.OrdinalIgnoreCase)))
            .Where(static c => c > ' ' && c != '\u00A0' && c != '\u200B')
            .ToArray());
        // A blocked scheme rewrites the whole attribute to name="#", keeping the original name,
        // e.g. href='JaVaScript:x' becomes href="#"; that value passes unchanged on the next pass.
        return value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("livescript:", StringComparison.OrdinalIgnoreCase)
                ? $"{match.Groups["name"].Value}=\"#\""
                : match.Value;
    }

    /// <summary>
    /// Lazily matches from an opening dangerous tag across lines to the first closing tag with the
    /// same name, enforced by the backreference.
    /// </summary>
    [GeneratedRegex($@"<(?<t>{DangerousNames})\b[^>]*>.*?</\k<t>\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline)]
    private static partial Regex DangerousPairedTag();

    [GeneratedRegex($@"</?(?:{DangerousNames})\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DangerousLooseTag();

    [GeneratedRegex(@"<img\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImageTag();

    [GeneratedRegex(@"\balt\s*=\s*(?:""(?<d>[^""]*)""|'(?<s>[^']*)'|(?<u>[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AltAttribute();

    /// <summary>
    /// Matches any attribute named on… after whitespace, a slash or a quote, with double-quoted,
    /// single-quoted or unquoted value.
    /// </summary>
    [GeneratedRegex(@"[\s/""']on[a-z0-9_-]+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EventHandlerAttribute();

    [GeneratedRegex(@"\sstyle\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StyleAttribute();

    /// <summary>
    /// Captures the URL-bearing attribute's name and its value in d, s or u depending on quoting,
    /// for NeutralizeUrlAttribute.
    /// </summary>
    [GeneratedRegex(@"(?<name>\b(?:href|src|xlink:href|action|formaction|poster|background))\s*=\s*(?:""(?<d>[^""]*)""|'(?<s>[^']*)'|(?<u>[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlAttribute();
}

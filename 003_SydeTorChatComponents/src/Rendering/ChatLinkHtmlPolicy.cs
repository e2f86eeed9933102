using System.Net;
using System.Text.RegularExpressions;

namespace SydeTor.Chat.Rendering;

/// <summary>Decides how links in rendered chat HTML open.</summary>
public static partial class ChatLinkHtmlPolicy
{
    /// <summary>
    /// Makes every link open in a separate window without access to this one, except in-page
    /// fragments and links that start with one of <paramref name="hostDeepLinks"/>.
    /// </summary>
    public static string OpenLinksSeparately(string html, IReadOnlyList<string>? hostDeepLinks)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        return Anchor().Replace(html, match =>
        {
            var attributes = match.Groups["attrs"].Value;
            var href = Href().Match(attributes);
            var destination = href.Success ? WebUtility.HtmlDecode(href.Groups["v"].Value).Trim() : "";
            if (!href.Success || destination.StartsWith('#')
                || (hostDeepLinks ?? []).Any(prefix => prefix.Length > 0 && destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return match.Value;
            }
            attributes = TargetOrRel().Replace(attributes, "");
            return "<a" + attributes + " target=\"_blank\" rel=\"noopener noreferrer\">";
        });
    }

    [GeneratedRegex(@"<a\b(?<attrs>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Anchor();

    [GeneratedRegex(@"\bhref\s*=\s*""(?<v>[^""]*)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Href();

    [GeneratedRegex(@"\s(?:target|rel)\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TargetOrRel();
}

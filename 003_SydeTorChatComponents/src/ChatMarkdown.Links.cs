using System.Net;
using System.Text.RegularExpressions;

namespace SydeTor.Chat.Components;

public static partial class ChatMarkdown
{
    /// <summary>
    /// Hands each link destination in rendered HTML to <paramref name="verifier"/> and writes back
    /// the destination it returns; a blank answer leaves the link pointing nowhere ("#").
    /// </summary>
    public static async Task<string> VerifyLinksAsync(string html, IChatLinkVerifier verifier, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var verified = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in AnchorHref().Matches(html))
        {
            var raw = match.Groups["v"].Value;
            if (verified.ContainsKey(raw)) continue;
            ct.ThrowIfCancellationRequested();
            var destination = await verifier.VerifyAsync(WebUtility.HtmlDecode(raw), ct).ConfigureAwait(false);
            verified[raw] = string.IsNullOrWhiteSpace(destination) ? "#" : WebUtility.HtmlEncode(destination.Trim());
        }
        return AnchorHref().Replace(html, match =>
            match.Value[..(match.Groups["v"].Index - match.Index)] + verified[match.Groups["v"].Value] + "\"");
    }

    [GeneratedRegex(@"<a\b[^>]*?\bhref\s*=\s*""(?<v>[^""]*)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnchorHref();
}

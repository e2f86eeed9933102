using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.Security;

/// <summary>
/// Replaces text shaped like a credential (private keys, well-known token formats, bearer headers,
/// secrets in URLs and <c>password=</c> style assignments) so it cannot travel into logs or prompts.
/// </summary>
public static partial class CredentialPatterns
{
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.CultureInvariant)]
    private static partial Regex PrivateKey();

    [GeneratedRegex(@"\b(?:sk|rk|pk)-[A-Za-z0-9_\-]{16,}|\bgh[pousr]_[A-Za-z0-9]{20,}|\bgithub_pat_[A-Za-z0-9_]{20,}|\b(?:AKIA|ASIA)[0-9A-Z]{16}\b|\bxox[abprs]-[A-Za-z0-9\-]{10,}|\bAIza[0-9A-Za-z_\-]{35}|\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    [GeneratedRegex(@"(?<keep>\b(?:Bearer|Basic|token)\s+)[A-Za-z0-9._~+/=\-]{16,}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Authorization();

    [GeneratedRegex(@"(?<keep>://[^/\s:@]+:)[^/\s@]+(?=@)", RegexOptions.CultureInvariant)]
    private static partial Regex UrlPassword();

    [GeneratedRegex(@"(?<keep>\b[A-Za-z0-9_\-]*(?:password|passwd|pwd|secret|token|api[_\-]?key|access[_\-]?key)[A-Za-z0-9_\-]*\s*[=:]\s*[""']?)[^\s""'&;,]{4,}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Assignment();

    /// <summary>The text with each credential-shaped span replaced by <paramref name="replacement"/>.</summary>
    public static string Scrub(string text, string replacement = "[redacted]")
    {
        if (string.IsNullOrEmpty(text))
            return text;
        text = PrivateKey().Replace(text, replacement);
        text = Token().Replace(text, replacement);
        text = Authorization().Replace(text, m => m.Groups["keep"].Value + replacement);
        text = UrlPassword().Replace(text, m => m.Groups["keep"].Value + replacement);
        return Assignment().Replace(text, m => m.Groups["keep"].Value + replacement);
    }
}

using System.Text.RegularExpressions;

namespace SydeTor.Agent.InstructionChat;

/// <summary>A credential found in a message: the name its shape suggests, the value and where it stands.</summary>
public sealed record DetectedCredential(string ExtractorName, string Value, int Index);

/// <summary>
/// Finds text shaped like a credential in a chat message: well-known token formats (provider API
/// keys, GitHub, AWS, Slack, Google, Hugging Face) and <c>NAME=value</c> assignments whose name
/// says key, token, secret or password.
/// </summary>
public static partial class CredentialShapeDetector
{
    private static readonly (string Name, Regex Pattern)[] Shapes =
    [
        ("ANTHROPIC_API_KEY", new(@"\bsk-ant-[A-Za-z0-9_\-]{20,}", RegexOptions.CultureInvariant)),
        ("OPENROUTER_API_KEY", new(@"\bsk-or-[A-Za-z0-9_\-]{20,}", RegexOptions.CultureInvariant)),
        ("OPENAI_API_KEY", new(@"\bsk-[A-Za-z0-9_\-]{20,}", RegexOptions.CultureInvariant)),
        ("GITHUB_TOKEN", new(@"\b(?:gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,})", RegexOptions.CultureInvariant)),
        ("AWS_ACCESS_KEY_ID", new(@"\b(?:AKIA|ASIA)[0-9A-Z]{16}\b", RegexOptions.CultureInvariant)),
        ("SLACK_TOKEN", new(@"\bxox[abprs]-[A-Za-z0-9\-]{10,}", RegexOptions.CultureInvariant)),
        ("GOOGLE_API_KEY", new(@"\bAIza[0-9A-Za-z_\-]{35}", RegexOptions.CultureInvariant)),
        ("XAI_API_KEY", new(@"\bxai-[A-Za-z0-9]{20,}", RegexOptions.CultureInvariant)),
        ("HF_TOKEN", new(@"\bhf_[A-Za-z0-9]{20,}", RegexOptions.CultureInvariant)),
    ];

    [GeneratedRegex(@"(?<name>\b[A-Za-z][A-Za-z0-9_\-]*(?:password|passwd|pwd|secret|token|api[_\-]?key|access[_\-]?key)[A-Za-z0-9_\-]*)\s*[=:]\s*[""']?(?<value>[^\s""'&;,]{6,})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Assignment();

    /// <summary>Whether <paramref name="value"/> has the shape of a credential: a known token format, or a long unbroken mix of letters and digits.</summary>
    public static bool LooksLikeSecretValue(string value)
    {
        var text = value.Trim();
        if (text.Length is < 12 or > 512 || text.Any(char.IsWhiteSpace)) return false;
        if (Shapes.Any(shape => shape.Pattern.Match(text) is { Success: true, Index: 0 } m && m.Length == text.Length)) return true;
        if (text.Contains("://", StringComparison.Ordinal) || text.Contains('/') && text.Contains('.')) return false;
        return text.Length >= 20 && text.Any(char.IsLetter) && text.Any(char.IsDigit) && text.Distinct().Count() >= 10;
    }

    /// <summary>The vault name for an extractor's name: lower case, underscores as dashes (<c>GITHUB_TOKEN</c> is <c>github-token</c>).</summary>
    public static string RenameForVault(string extractorName)
    {
        var chars = extractorName.Trim().ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' ? c : '-')
            .ToArray();
        var name = new string(chars).Trim('-', '.');
        return name.Length == 0 ? "secret" : name;
    }

    /// <summary>The credentials in <paramref name="text"/>, by position, each value once.</summary>
    public static IReadOnlyList<DetectedCredential> Detect(string text)
    {
        var found = new List<DetectedCredential>();
        foreach (var (name, pattern) in Shapes)
        {
            foreach (Match match in pattern.Matches(text))
            {
                Add(found, new DetectedCredential(name, match.Value, match.Index));
            }
        }
        foreach (Match match in Assignment().Matches(text))
        {
            var value = match.Groups["value"];
            if (value.Value.StartsWith("{{", StringComparison.Ordinal)) continue;
            Add(found, new DetectedCredential(match.Groups["name"].Value, value.Value, value.Index));
        }
        return found.OrderBy(c => c.Index).ToArray();
    }

    private static void Add(List<DetectedCredential> found, DetectedCredential candidate)
    {
        // A span inside one already found (sk-ant- inside sk-) is the same credential.
        if (found.Any(c => candidate.Index < c.Index + c.Value.Length && c.Index < candidate.Index + candidate.Value.Length)) return;
        found.Add(candidate);
    }
}

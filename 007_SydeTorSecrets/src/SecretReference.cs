using System.Text.RegularExpressions;

namespace SydeTor.Secrets;

/// <summary>The <c>{{secret:name}}</c> reference that stands for a vault value in text a model sees.</summary>
public static partial class SecretReference
{
    [GeneratedRegex(@"\{\{\s*secret\s*:\s*(?<name>[^}\s]+)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// <summary>The reference for <paramref name="name"/>.</summary>
    public static string Placeholder(string name) => "{{secret:" + name + "}}";

    /// <summary>The names referenced in <paramref name="text"/>, each once, in order.</summary>
    public static IReadOnlyList<string> Names(string? text) =>
        string.IsNullOrEmpty(text)
            ? []
            : Pattern().Matches(text).Select(m => m.Groups["name"].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}

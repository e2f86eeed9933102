using System.Text.RegularExpressions;

namespace SydeTor.Secrets;

/// <summary>The vault's names: their canonical form, the provider-key names, and the host a site names.</summary>
public static partial class SecretNames
{
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._\-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex Canonical();

    /// <summary>The canonical (trimmed, lower-case) form of <paramref name="name"/>; false when it is not a usable name.</summary>
    public static bool TryNormalize(string? name, out string normalized)
    {
        normalized = (name ?? "").Trim().ToLowerInvariant();
        return Canonical().IsMatch(normalized);
    }

    /// <summary>The canonical form of <paramref name="name"/>.</summary>
    /// <exception cref="ArgumentException">The name has characters other than letters, digits, dots, dashes and underscores.</exception>
    public static string Normalize(string name) =>
        TryNormalize(name, out var normalized)
            ? normalized
            : throw new ArgumentException($"'{name}' is not a usable secret name. Use letters, digits, dots, dashes.", nameof(name));

    /// <summary>The vault name of a model provider's API key, e.g. <c>llm.claude</c>.</summary>
    public static string ForLlmProvider(string providerName) => Normalize("llm." + providerName);

    /// <summary>The lower-case host that <paramref name="site"/> names (a bare host or a URL); null when it names none.</summary>
    public static string? Host(string? site)
    {
        if (string.IsNullOrWhiteSpace(site)) return null;
        var text = site.Trim();
        return Uri.TryCreate(text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text, UriKind.Absolute, out var uri)
            && uri.Host.Length > 0
                ? uri.Host.ToLowerInvariant()
                : null;
    }
}

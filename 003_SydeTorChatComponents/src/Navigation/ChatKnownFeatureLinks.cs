using System.Text.RegularExpressions;

namespace SydeTor.Chat.Navigation;

/// <summary>Finds the known features that a reply names in its own words.</summary>
public static class ChatKnownFeatureLinks
{
    /// <summary>
    /// The features whose label the text names as a whole phrase, ignoring case, in the order of
    /// <paramref name="features"/> and once per route. Empty without text or features.
    /// </summary>
    public static IReadOnlyList<ChatKnownFeatureLink> FindReferenced(string? text, IEnumerable<ChatKnownFeatureLink>? features)
    {
        if (string.IsNullOrWhiteSpace(text) || features is null) return Array.Empty<ChatKnownFeatureLink>();
        return features
            .Where(feature => !string.IsNullOrWhiteSpace(feature.Label) && !string.IsNullOrWhiteSpace(feature.Route))
            .Where(feature => Regex.IsMatch(text,
                @"(?<![\p{L}\p{N}])" + Regex.Escape(feature.Label.Trim()) + @"(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .DistinctBy(feature => feature.Route, StringComparer.Ordinal)
            .ToArray();
    }
}

/*
 * Decides whether a suppression rule applies to an item, given the item's key, text, category and
 * source and the rule's key and patterns; the source check comes first and can reject everything
 * else.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Knowledge;

public static class KnowledgeSuppressionPolicy
{
    public static bool Matches(
        string key,
        string text,
        string category,
        string source,
        string ruleKey,
        string? textPattern,
        string? categoryPattern,
        string? sourcePattern,
        bool matchIdenticalTextAcrossKeys = false
    )
    {
        if (!Contains(source, sourcePattern))
            return false;

        var hasTextPattern = !string.IsNullOrWhiteSpace(textPattern);
        // The exact-text test compares both sides after composing, trimming and collapsing
        // whitespace, ignoring case; with matchIdenticalTextAcrossKeys a hit wins even when key
        // and category differ.
        var textMatches =
            hasTextPattern
            && Normalize(text).Equals(Normalize(textPattern!), StringComparison.OrdinalIgnoreCase);
        if (matchIdenticalTextAcrossKeys && textMatches)
            return true;

        // The key "*" matches every key; otherwise keys must be equal, ignoring case.
        if (ruleKey != "*" && !key.Equals(ruleKey, StringComparison.OrdinalIgnoreCase))
            return false;
        if (
            !string.IsNullOrWhiteSpace(categoryPattern)
            && !category.Equals(
                categoryPattern,
                StringComparison.OrdinalIgnoreCase
            )
        )
            return false;

        return Contains(text, textPattern);
    }

    /// <summary>
    /// A blank pattern matches anything; otherwise a null value fails and matching is a
    /// case-insensitive substring test.
    /// </summary>
    static bool Contains(string value, string? pattern) =>
        string.IsNullOrWhiteSpace(pattern)
        || (
            value?.Contains(pattern, StringComparison.OrdinalIgnoreCase) ?? false
        );

    /// <summary>
    /// "pay   now" with a line break in it and "pay now" normalise to the same string.
    /// </summary>
    static string Normalize(string value) =>
        Regex.Replace(value.Normalize(System.Text.NormalizationForm.FormC).Trim(), "\\s+", " ");
}

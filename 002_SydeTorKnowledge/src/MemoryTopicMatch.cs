/*
 * Counts how many of the given terms occur in a text, after Unicode composition of both, stopping
 * at three.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Knowledge;

public static class MemoryTopicMatch
{
    public static int Count(string? text, IReadOnlyCollection<string> terms)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        text = text.Normalize(NormalizationForm.FormC);

        var matches = 0;
        foreach (var raw in terms)
        {
            var term = raw.Normalize(NormalizationForm.FormC);
            if (string.IsNullOrWhiteSpace(term))
                continue;
            // Terms longer than four characters or containing whitespace match as substrings;
            // shorter ones need no letter or digit on either side, so "art" matches "art." but not
            // "party".
            var contained =
                term.Length > 4 || term.Any(char.IsWhiteSpace)
                    ? text.Contains(term, StringComparison.OrdinalIgnoreCase)
                    : Regex.IsMatch(
                        text,
                        @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
                    );
            // The count is capped at three and the loop stops there; duplicate terms each count
            // once per entry.
            if (contained && ++matches == 3)
                break;
        }
        return matches;
    }
}

using System.Text.RegularExpressions;

namespace SydeTor.Knowledge;

/// <summary>
/// Classifies requests that can be answered by reading connected mail records.
/// </summary>
public static partial class SourceRecordLookupPolicy
{
    /// <summary>
    /// Needs a lookup verb, a record noun, then a preposition and more text. "Could you find my
    /// latest invoice from the gym" matches; "find invoice" does not.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?:please|can you|could you|would you)\s+)*(?:find|locate|look up|search for)\s+(?:me\s+)?(?:(?:the|my|our|an?|latest|last)\s+)*(?:email|message|receipt|invoice|order confirmation)\b\s+(?:from|for|about|with|in|on|before|after|sent|dated|regarding|mentioning)\b.+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FocusedMessageLookup();

    /// <summary>
    /// A mutation verb anywhere in the text disqualifies it, even inside the searched-for subject.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:delete|remove|send|forward|move|archive|edit|update|change|download|save|export|share|publish|create|write)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MutationRequested();

    /// <summary>
    /// Both checks must pass. A focused lookup that also says "forward" is not read-only.
    /// </summary>
    public static bool IsPureReadOnlyMessageLookup(string text)
        => IsFocusedMessageLookup(text)
            && !MutationRequested().IsMatch(text);

    // A narrow lookup deliberately covers only the bounded one-mail path.
    // Templates, examples, summaries and comparisons remain outside it.
    public static bool IsFocusedMessageLookup(string text)
        => !string.IsNullOrWhiteSpace(text)
            && !Regex.IsMatch(
                text,
                @"\b(?:summarize|compare|analyze)\b|\b(?:email|message|receipt|invoice)\s+(?:template|sample|example)\b|\b(?:sample|example)\s+(?:email|message|receipt|invoice)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            && FocusedMessageLookup().IsMatch(text.Trim());
}

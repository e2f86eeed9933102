/*
 * Analyzes free-text user queries for retrieval and tests candidate text against what it finds.
 * Each query is first cut free of an appended temporal hint tail. It then yields quoted phrases,
 * code-like identifiers, capitalized name phrases and adjacent-word phrases, bundled as
 * ContextQueryAnchors. The query builders combine those anchors with topic terms, specific terms
 * and fixed vocabulary into lists of search strings. The matchers (MatchesStrictAnchor,
 * SpecificTermMatches, MatchesQuotedPhrase, EvidenceTermMatches) check item text against terms.
 * Scoring helpers count overlaps, compute IDF-weighted coverage and infer a month date range. All
 * state is static: fixed word lists, compiled regexes and one concurrent cache of whole-term
 * regexes used by ContainsAny.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Every member is static, and the only mutable shared state is the WholeTermPatterns cache; all
/// other fields are read-only sets and regexes built once.
/// </summary>
public static class ContextQueryAnalyzer
{
    /// <summary>
    /// Characters trimmed from both ends of each word token in the any-term scan of
    /// BuildAnchoredQuestionQueries, since that scan's regex allows apostrophes and hyphens inside
    /// tokens.
    /// </summary>
    private static readonly char[] AnyTermTrimChars = new[] { '\'', '-' };

    /// <summary>
    /// Internal annotations (e.g. temporal resolution hints) travel appended to a user query
    /// string. They must never become retrieval anchors: quoted phrases, proper nouns, topic
    /// terms and code identifiers all need this tail removed before analysis. Without it a
    /// per-ask date token such as "Temporal resolution hint: July 9." would turn "July 9" into
    /// an anchor on every ask. Applied at the top of the parsers.
    /// </summary>
    private static readonly Regex SyntheticHintTailPattern = new(
        @"(?:\r?\n)+\s*Temporal resolution hint:[\s\S]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Straight or curly double-quoted phrases of 2 to 200 characters are authoritative
    /// lookup anchors. Backslash-escaped characters are allowed inside the phrase body.
    /// Whether a phrase is substantive is decided by IsSubstantiveQuotedAnchor.
    /// </summary>
    private static readonly Regex QuotedPhrasePattern = new(
        @"[""“](?<phrase>(?:\\.|[^""“”]){2,200})[""”]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A single quoted token still counts as an exact lookup when it carries an @ handle or
    /// an embedded file extension.
    /// </summary>
    private static readonly Regex SubstantiveFileOrHandlePattern = new(
        @"@|\.[A-Za-z0-9]{2,5}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Generic organization / artifact words that are never distinctive enough on their own to
    /// satisfy a multi-word proper-noun anchor.
    /// </summary>
    private static readonly HashSet<string> GenericOrganizationSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "corp", "corporation", "inc", "incorporated", "llc", "llp", "ltd", "limited", "co", "company",
        "group", "services", "service", "solutions", "systems", "project", "projects", "team", "department",
        "dept", "office", "associates", "partners", "holdings", "enterprises"
    };

    /// <summary>
    /// Words dropped from grounding terms in BuildQueryGroundingTerms and from the raw-word list in
    /// BuildCorpusFrequencyLookupTerms; lookup is case-insensitive, so "The" and "the" are both
    /// dropped.
    /// </summary>
    private static readonly HashSet<string> GroundingStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "after", "again", "also", "and", "any", "are", "because", "been", "before", "being", "can",
        "check", "could", "did", "does", "doing", "done", "find", "for", "from", "get", "give", "had", "has",
        "have", "help", "her", "him", "how", "include", "including", "into", "itemize", "itemized", "last",
        "latest", "like", "list", "make", "maybe", "month", "need", "new", "not", "now", "off", "old", "one",
        "our", "out", "over", "please", "pull", "put", "see", "she", "show", "some", "tell", "that", "the",
        "their", "them", "then", "there", "these", "they", "this", "those", "through", "today", "together",
        "tomorrow", "too", "try", "use", "using", "want", "was", "week", "were", "what", "when", "where",
        "which", "who", "why", "with", "year", "yesterday", "you", "your"
    };

    /// <summary>
    /// Tokens of at least three characters that start with a letter or digit and may contain dots,
    /// apostrophes and hyphens; IgnoreCase lets uppercase letters match the lowercase classes, so
    /// "Q3-plan" is one token.
    /// </summary>
    private static readonly Regex GroundingWordRegex = new(
        "\\b[a-z0-9][a-z0-9.'-]{2,}\\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// An ISO-8601 calendar date such as 2026-07-02 or 1991-12. Such a date looks like a
    /// number-plus-dash code to the code-identifier pattern, so it is excluded from code-like terms.
    /// </summary>
    private static readonly Regex IsoDatePattern = new(
        @"^(?:19|20)\d{2}-(?:0[1-9]|1[0-2])(?:-(?:0[1-9]|[12]\d|3[01]))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three code shapes: letters, a dash and two or more digits with optional dash groups
    /// ("INV-2041", "ab-12-x"); a 2-6 digit run followed by dash groups ("2024-ABC"); or two or
    /// more uppercase letters then two or more digits ("PO1234"). The second shape also matches
    /// "2026-07", which is why IsoDatePattern is checked before a match is kept. The pattern is
    /// case-sensitive, so the third shape needs real capitals.
    /// </summary>
    private static readonly Regex CodeLikeTermPattern = new(
        @"\b[A-Za-z][A-Za-z0-9]*-\d{2,}(?:-[A-Za-z0-9]+)*\b|\b\d{2,6}(?:-[A-Za-z0-9]{2,})+\b|\b[A-Z]{2,}\d{2,}[A-Z0-9]*\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three reply-header shapes: "On ... wrote:" within one line of up to 200 characters, a dashed
    /// "Original Message" or "Forwarded Message" separator, and "From: ..." followed on the same
    /// line by "Sent:" or "Date:". Only LooksLikeQuotedThreadAggregate uses it.
    /// </summary>
    private static readonly Regex QuotedReplyHeaderPattern = new(
        @"\bOn\s[^\r\n]{1,200}?\bwrote:|-{2,}\s*(?:Original|Forwarded)\s+Message\s*-{2,}|\bFrom:\s[^\r\n]{1,200}?\b(?:Sent|Date):\s",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Full or three-letter month names plus "sept", as whole words and case-insensitive, so
    /// "Mayor" does not match but "may" does.
    /// </summary>
    private static readonly Regex MonthWordPattern = new(
        "\\b(jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Cache of ContainsAny patterns keyed case-insensitively by the term as passed; it is shared
    /// across threads, hence the concurrent dictionary, and WholeTermPattern stops adding once it
    /// holds 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> WholeTermPatterns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Prefix placed before the space-joined token list of the any-term query that
    /// BuildAnchoredQuestionQueries emits, so consumers of that list can tell this entry apart from
    /// plain phrase queries by its prefix.
    /// </summary>
    public const string AnyTermQueryMarker = "\u0001any:";

    /// <summary>
    /// Frequent words, mostly five letters or more, that pass length checks yet say nothing about
    /// the subject; they are rejected in substantive tokens and phrases, in the any-term scan and
    /// when stripping sentence-start words.
    /// </summary>
    private static readonly HashSet<string> AnchoredQuestionFillerWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "after", "again", "before", "being", "between", "could", "every", "happening", "having",
        "please", "should", "since", "still", "their", "there", "these", "thing", "things", "those", "today",
        "tomorrow", "under", "until", "where", "which", "while", "would", "yesterday"
    };

    /// <summary>
    /// Question, instruction, determiner and connective words that open sentences; they are removed
    /// from the front of capitalized phrases, so "Show Riverside Lease" yields "Riverside Lease",
    /// and excluded from substantive tokens. The set is case-insensitive even though entries are
    /// capitalized.
    /// </summary>
    private static readonly HashSet<string> LeadingQuestionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "What", "Whats", "What's", "Where", "When", "Which", "Who", "Whom", "Whose", "Why", "How", "Did", "Does", "Do", "Has", "Have", "Had", "Is", "Are", "Was", "Were", "Can", "Could", "Should", "Would", "Will",
        "Please", "Build", "Compare", "Summarize", "Summarise", "Find", "Show", "Tell", "Give", "List", "Explain", "Describe", "Draft", "Write", "Check", "Pull", "Itemize", "Untangle", "Prepare", "Review", "Get", "Look", "Remind", "Help",
        "The", "This", "That", "These", "Those", "There", "Here", "Any", "Some", "All", "Every", "Also", "And", "But", "Include", "Exclude", "Ignore", "Skip", "Focus", "Note", "Return", "Keep", "Use", "Cover", "Highlight", "Format", "Verify", "Make", "Cite", "Only", "Just", "Avoid", "Break", "Send", "Update", "Confirm", "Provide", "State", "Add", "Remove", "Prefer", "Prioritize", "Separate", "Distinguish", "Flag", "Call", "Point", "Still", "Never", "Always", "Then", "Next", "First", "Second", "Finally", "However", "Instead", "Answer", "Reply",
        "Respond", "Need", "Want",
    };

    /// <summary>
    /// When the word just before a month is one of these ("in May", "since March", "last June"),
    /// the month is read as the time messages were sent rather than as a content term.
    /// </summary>
    private static readonly HashSet<string> MessageDateGoverningWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "in", "during", "since", "from", "throughout", "within", "last", "this", "past", "my", "our", "your"
    };

    /// <summary>
    /// Null or whitespace yields an empty string; otherwise everything from one or more line breaks
    /// followed by "Temporal resolution hint:" to the end is removed and the result trimmed. A hint
    /// on the same line with no preceding line break is left in place because the pattern requires
    /// a line break first.
    /// </summary>
    public static string StripSyntheticAnnotations(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        return SyntheticHintTailPattern.Replace(query, string.Empty).Trim();
    }

    public static IReadOnlyList<string> ExtractQuotedPhrases(string? query)
    {
        // Each match is unescaped, whitespace-collapsed and kept only if substantive, then
        // deduplicated case-insensitively keeping the first occurrence, and at most six are
        // returned. For example, `find "Blue Ridge  lease" and "ok"` yields only "Blue Ridge
        // lease": "ok" is under three characters.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }

        return QuotedPhrasePattern.Matches(query)
            .Select(match => NormalizeWhitespace(UnescapeQuotedPhrase(match.Groups["phrase"].Value)))
            .Where(phrase => IsSubstantiveQuotedAnchor(phrase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// A quoted span is an authoritative anchor only when it has at least three characters with a
    /// letter or digit and is either two or more whitespace-separated words, a code-like
    /// identifier, or carries an @ handle or an embedded file extension.
    /// </summary>
    public static bool IsSubstantiveQuotedAnchor(string? phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }

        var normalized = NormalizeWhitespace(phrase);
        // Rejects spans that are too short or have no letter or digit at all, such as "--" or
        // "...".
        if (normalized.Length < 3 || !normalized.Any(char.IsLetterOrDigit))
        {
            return false;
        }

        // After NormalizeWhitespace, single spaces separate words, so any inner space means two or
        // more words and the span counts at once.
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2)
        {
            return true;
        }

        // A single word counts only as a code or with an @ or a dot plus 2-5 alphanumerics;
        // "report.pdf" and "@ops" pass, "budget" does not.
        return IsCodeLikeTerm(normalized)
               || SubstantiveFileOrHandlePattern.IsMatch(normalized);
    }

    /// <summary>
    /// Removes substantive quoted spans (they are already exact anchors) so downstream token
    /// parsers do not read them again. Generic quoted spans lose their quote characters and keep
    /// their inner text for tokenization.
    /// </summary>
    public static string StripQuotedPhrases(string? query)
    {
        // Each match is judged independently here, so every substantive quoted span is removed,
        // including any beyond the six that ExtractQuotedPhrases keeps.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        return QuotedPhrasePattern.Replace(
            query,
            match =>
            {
                var phrase = NormalizeWhitespace(UnescapeQuotedPhrase(match.Groups["phrase"].Value));
                // Replacements are padded with spaces so neighbouring words are not glued
                // together; `tell me "about" it` becomes `tell me  about  it`, and later
                // tokenizers ignore the extra spaces.
                return IsSubstantiveQuotedAnchor(phrase) ? " " : $" {phrase} ";
            });
    }

    /// <summary>
    /// Only \" and \\ are unescaped; any other backslash sequence stays as written.
    /// </summary>
    private static string UnescapeQuotedPhrase(string raw) =>
        raw.Replace(@"\""", "\"", StringComparison.Ordinal)
            .Replace(@"\\", @"\", StringComparison.Ordinal);

    public static string NormalizeQuotedText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // then drops, so "Café" becomes "Cafe".
        var decomposed = value.Normalize(NormalizationForm.FormD);
        // Each input character writes at most one output character, so a buffer of the decomposed
        // length always suffices; up to 1024 characters it lives on the stack, beyond that on the
        // heap.
        Span<char> buffer = decomposed.Length <= 1024 ? stackalloc char[decomposed.Length] : new char[decomposed.Length];
        var resultLength = 0;
        // Starting with pendingSpace set means leading whitespace is never written, and each later
        // run of whitespace (including mapped NBSP) becomes one space.
        var pendingSpace = true;
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Curly single quotes, backtick and modifier apostrophe become ', curly double quotes
            // become ", en dash, em dash and minus sign become -, and NBSP becomes a space, so
            // "Noël – “Pine”" and `Noel - "Pine"` normalize to the same string.
            var mapped = character switch
            {
                '\u2018' or '\u2019' or '\u0060' or '\u02BC' => '\'',
                '\u201C' or '\u201D' => '"',
                '\u2013' or '\u2014' or '\u2212' => '-',
                '\u00A0' => ' ',
                _ => character,
            };
            if (char.IsWhiteSpace(mapped))
            {
                if (!pendingSpace)
                {
                    buffer[resultLength++] = ' ';
                    pendingSpace = true;
                }

                continue;
            }

            buffer[resultLength++] = mapped;
            pendingSpace = false;
        }

        // Only a single trailing space can remain because runs were already collapsed, so one
        // decrement removes it.
        if (resultLength > 0 && buffer[resultLength - 1] == ' ')
        {
            resultLength--;
        }

        return new string(buffer[..resultLength]);
    }

    public static ContextQueryAnchors ExtractStrictAnchors(
        string? query,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Returns ContextQueryAnchors.Empty for a blank query; otherwise quoted phrases come
        // first, and every later extractor works on text with substantive quoted spans removed.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return ContextQueryAnchors.Empty;
        }

        var quotedPhrases = ExtractQuotedPhrases(query);
        // When no substantive quoted phrase exists the query is used as is, so generic quoted
        // spans keep their quote characters here.
        var stripped = quotedPhrases.Count > 0 ? StripQuotedPhrases(query) : query;

        // Codes are read from the stripped text, so a code inside a substantive quoted phrase is
        // not counted a second time.
        var codeIdentifiers = ExtractCodeIdentifiers(stripped);
        var codeSet = codeIdentifiers.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Proper-noun phrases that are also code identifiers are kept only as codes.
        var properNouns = ExtractProperNounPhrases(stripped, isSuppressedTerm)
            .Where(phrase => !codeSet.Contains(phrase))
            .ToArray();
        // Strict proper nouns come from the same regex as ProperNounPhrases but also drop single
        // sentence-start words and lone short acronyms.
        var strictProperNouns = ExtractStrictProperNounAnchors(stripped, isSuppressedTerm)
            .Where(phrase => !codeSet.Contains(phrase))
            .ToArray();
        // Adjacent-word phrases are kept only when IsSubstantivePhrase accepts them, which rules
        // out short words and filler.
        var distinctivePhrases = BuildDistinctiveSearchPhrases(stripped, isSuppressedTerm)
            .Where(IsSubstantivePhrase)
            .ToArray();

        return new ContextQueryAnchors(
            quotedPhrases,
            codeIdentifiers,
            properNouns,
            distinctivePhrases,
            strictProperNouns);
    }

    /// <summary>
    /// Whole-token (word-bounded) case-insensitive match of <paramref name="phrase"/> against
    /// <paramref name="text"/>, after normalizing quotes, dashes, diacritics and whitespace.
    /// A quoted name does not match inside a longer word that merely shares its prefix, while
    /// punctuation right next to the phrase still counts as a boundary.
    /// </summary>
    public static bool MatchesQuotedPhrase(string? text, string? phrase)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }

        // Both sides pass through NormalizeQuotedText, so curly versus straight quotes, dash
        // variants, diacritics and whitespace differences do not block a match.
        var normalizedText = NormalizeQuotedText(text);
        var normalizedPhrase = NormalizeQuotedText(phrase);
        if (normalizedPhrase.Length == 0)
        {
            return false;
        }

        var start = 0;
        // Boundaries are enforced only on sides where the phrase itself starts or ends with a
        // letter or digit; a phrase ending in ")" may be followed by anything.
        var phraseBeginsWithWordChar = char.IsLetterOrDigit(normalizedPhrase[0]);
        var phraseEndsWithWordChar = char.IsLetterOrDigit(normalizedPhrase[^1]);
        // Each found occurrence is checked for boundaries, and the search resumes one character
        // later so overlapping occurrences are also tried. For example, phrase "Pine" in "Pinewood
        // lot, Pine." fails at index 0 because 'w' follows, then succeeds at the second
        // occurrence, where '.' follows.
        while (start <= normalizedText.Length - normalizedPhrase.Length)
        {
            var index = normalizedText.IndexOf(normalizedPhrase, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            var hasLeadingBoundary = !phraseBeginsWithWordChar
                                     || index == 0
                                     || !char.IsLetterOrDigit(normalizedText[index - 1]);
            var trailingIndex = index + normalizedPhrase.Length;
            var hasTrailingBoundary = !phraseEndsWithWordChar
                                      || trailingIndex >= normalizedText.Length
                                      || !char.IsLetterOrDigit(normalizedText[trailingIndex]);
            if (hasLeadingBoundary && hasTrailingBoundary)
            {
                return true;
            }

            start = index + 1;
        }

        return false;
    }

    /// <summary>
    /// An empty phrase list never matches, even for non-empty text.
    /// </summary>
    public static bool MatchesAnyQuotedPhrase(string? text, IReadOnlyList<string> quotedPhrases) =>
        quotedPhrases.Count > 0 && quotedPhrases.Any(phrase => MatchesQuotedPhrase(text, phrase));

    public static bool MatchesAnyQuotedPhraseInSubject(string? itemText, IReadOnlyList<string> quotedPhrases)
    {
        if (quotedPhrases.Count == 0 || string.IsNullOrWhiteSpace(itemText))
        {
            return false;
        }

        // Only the subject line is searched; text with no "Subject: ... ." segment gives false.
        var subject = ExtractSubjectFromItemText(itemText);
        return !string.IsNullOrWhiteSpace(subject)
               && quotedPhrases.Any(phrase => MatchesQuotedPhrase(subject, phrase));
    }

    public static bool MatchesStrictAnchor(
        string? text,
        ContextQueryAnchors anchors,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Returns false unless the anchors carry strict named anchors; the checks then run in
        // order: quoted phrases, codes (whole, then prefix), then strict proper nouns (whole, then
        // distinctive words).
        if (string.IsNullOrWhiteSpace(text) || !anchors.HasStrictNamedAnchors)
        {
            return false;
        }

        if (MatchesAnyQuotedPhrase(text, anchors.QuotedPhrases))
        {
            return true;
        }

        foreach (var code in anchors.CodeIdentifiers)
        {
            if (SpecificTermMatches(text, code))
            {
                return true;
            }

            // A code also matches on its prefix before the last dash when that prefix has four or
            // more characters, a letter, and is not a common term. For example, "PROJ-2041" gives
            // "PROJ", which SpecificTermMatches finds word-bounded in "see PROJ-1999".
            var prefix = CodePrefix(code);
            if (!string.IsNullOrWhiteSpace(prefix) && prefix.Length >= 4
                                                   && prefix.Any(char.IsLetter)
                                                   && !IsCommonQueryTopicTerm(prefix)
                                                   && !IsCommonSpecificTerm(prefix, isSuppressedTerm)
                                                   && SpecificTermMatches(text, prefix))
            {
                return true;
            }
        }

        foreach (var phrase in anchors.EffectiveStrictProperNouns)
        {
            if (SpecificTermMatches(text, phrase))
            {
                return true;
            }

            // Single-word names were already tried whole above, so only multi-word names go on to
            // the word-by-word fallback.
            var tokens = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                continue;
            }

            // Words are trimmed of quotes, periods and commas and lose a possessive "'s"; they are
            // kept only if four or more characters long and not a generic organization word or
            // common term. "Harbor Point Services" keeps "Harbor" and "Point" but drops
            // "Services".
            var distinctiveTokens = tokens
                .Select(static token => token.Trim('\'', '.', ','))
                .Select(static token => token.EndsWith("'s", StringComparison.OrdinalIgnoreCase)
                    ? token[..^2]
                    : token)
                .Where(token => token.Length >= 4
                                && !GenericOrganizationSuffixes.Contains(token)
                                && !IsCommonQueryTopicTerm(token)
                                && !IsCommonSpecificTerm(token, isSuppressedTerm))
                .ToArray();
            if (distinctiveTokens.Length == 0)
            {
                continue;
            }

            // A multi-word name also counts when any of its distinctive words appears.
            if (distinctiveTokens.Any(token => SpecificTermMatches(text, token)))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlySet<string> BuildQueryGroundingTerms(string? query)
    {
        // Blank queries give an empty case-insensitive set rather than null.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // For example, "Invoices for the Elm project" gives "invoice" (plural s dropped), "elm"
        // and "project"; "for" and "the" are stop words.
        return GroundingWordRegex.Matches(query)
            .Select(match => NormalizeGroundingTerm(match.Value))
            .Where(term => term.Length >= 3 && !GroundingStopWords.Contains(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static string NormalizeGroundingTerm(string term)
    {
        // Trims apostrophes, periods, hyphens and underscores from both ends and lowercases; one
        // trailing s is dropped only when the word is longer than four characters, so "files"
        // becomes "file" while "news" stays.
        var normalized = term.Trim('\'', '.', '-', '_').ToLowerInvariant();
        return normalized.Length > 4 && normalized.EndsWith('s')
            ? normalized[..^1]
            : normalized;
    }

    public static IReadOnlyList<string> BuildCorpusFrequencyLookupTerms(
        string? query,
        Func<string, bool>? isSuppressedTerm = null)
    {
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }

        // Sources are concatenated in priority order: topic terms, stemmed grounding terms, raw
        // words, code identifiers, then the single words of proper-noun and quoted phrases. With
        // the cap of 64 after deduplication, later sources are the first to be cut.
        var topicTerms = BuildQueryTopicTerms(query, isSuppressedTerm);
        var grounding = BuildQueryGroundingTerms(query);
        // Raw words keep their original case and plural form, so a query with "Invoices" looks up
        // both "invoice" (from grounding) and "Invoices".
        var anyWord = GroundingWordRegex.Matches(query)
            .Select(m => m.Value.Trim('\'', '.', '-', '_'))
            .Where(term => term.Length >= 3 && !GroundingStopWords.Contains(term));
        var anchors = ExtractStrictAnchors(query, isSuppressedTerm);
        return topicTerms
            .Concat(grounding)
            .Concat(anyWord)
            .Concat(anchors.CodeIdentifiers)
            .Concat(anchors.ProperNounPhrases.SelectMany(static p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Concat(anchors.QuotedPhrases.SelectMany(static p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Select(static t => t.Trim('\'', '.', ',', '"', '“', '”'))
            .Where(static t => t.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(64)
            .ToArray();
    }

    /// <summary>
    /// Matching is a plain case-insensitive substring search on whitespace-collapsed text with no
    /// word boundaries, so "Elm Street lease" also matches "elm street leases"; the phrases
    /// themselves are compared as given.
    /// </summary>
    public static bool MatchesAnyDistinctivePhrase(string? text, IReadOnlyList<string> phrases)
    {
        if (string.IsNullOrWhiteSpace(text) || phrases.Count == 0)
        {
            return false;
        }

        var normalizedText = NormalizeWhitespace(text);
        return phrases.Any(phrase =>
            !string.IsNullOrWhiteSpace(phrase)
            && normalizedText.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    public static ContextIdfCoverage ComputeIdfCoverage(
        string? text,
        IReadOnlySet<string> queryTerms,
        ContextTermFrequencies termFrequencies)
    {
        // With no query terms the coverage is reported as a ratio of 1 with zero weights and
        // counts.
        if (queryTerms.Count == 0)
        {
            return new ContextIdfCoverage(1d, 0d, 0d, 0, 0);
        }

        // Without a corpus every term weighs 1, so the ratio is just matched terms over all terms.
        var corpusPresent = termFrequencies?.HasCorpus ?? false;
        var totalIdf = 0d;
        var matchedIdf = 0d;
        var matched = 0;
        foreach (var term in queryTerms)
        {
            // For example, terms with IDF 2 and 1 where only the first appears give matchedIdf 2,
            // totalIdf 3 and a ratio of 2/3.
            var idf = corpusPresent ? termFrequencies!.InverseDocumentFrequency(term) : 1d;
            totalIdf += idf;
            if (!string.IsNullOrWhiteSpace(text) && SpecificTermMatches(text, term))
            {
                matchedIdf += idf;
                matched++;
            }
        }

        // A zero or negative total gives a ratio of 0, and the clamp keeps the ratio within 0 to
        // 1.
        var ratio = totalIdf <= 0d ? 0d : Math.Clamp(matchedIdf / totalIdf, 0d, 1d);
        return new ContextIdfCoverage(ratio, matchedIdf, totalIdf, matched, queryTerms.Count);
    }

    public static bool IsAnchoredQuestion(string? query, Func<string, bool>? isSuppressedTerm = null)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // A question is anchored by strict named anchors, or by the whole query being one
        // substantive word such as "Birchwood", or by any distinctive phrase.
        var anchors = ExtractStrictAnchors(query, isSuppressedTerm);
        if (anchors.HasStrictNamedAnchors || IsExactTopicLookup(StripSyntheticAnnotations(query)))
        {
            return true;
        }

        // Substantive distinctive 2-3 word phrases can anchor a question even when proper-noun
        // heuristics miss them.
        return anchors.DistinctivePhrases.Count > 0;
    }

    /// <summary>
    /// For example, "lease" passes, "invoice" fails as a common topic term, and "Show" fails as a
    /// leading word.
    /// </summary>
    public static bool IsSubstantiveToken(string token) =>
        token.Length >= 4
        && !AnchoredQuestionFillerWords.Contains(token)
        && !LeadingQuestionWords.Contains(token)
        && !IsCommonQueryTopicTerm(token);

    public static bool IsExactTopicLookup(string? query)
    {
        // Expects a non-null query; true only when the trimmed query is one word of 4 to 128
        // characters, starting with a letter and containing only letters, digits, apostrophes and
        // hyphens, that is also substantive.
        return Regex.IsMatch(
                   query!.Trim(),
                   "^[A-Za-z][A-Za-z0-9'-]{3,127}$",
                   RegexOptions.CultureInvariant)
               && IsSubstantiveToken(query.Trim());
    }

    public static bool IsSubstantivePhrase(string phrase)
    {
        // Every token needs three or more characters and must not be filler or a leading word, and
        // at least one token needs five or more; "Elm lease" passes, "The lease" fails on "The",
        // and an empty phrase fails.
        var tokens = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length > 0
               && tokens.All(static token => token.Length >= 3
                                               && !AnchoredQuestionFillerWords.Contains(token)
                                               && !LeadingQuestionWords.Contains(token))
               && tokens.Any(static token => token.Length >= 5);
    }

    public static IReadOnlyList<string> BuildAnchoredQuestionQueries(
        string? query,
        IReadOnlySet<string> specificTerms,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Output order is: quoted phrases in double quotes, the exact single-word topic, up to six
        // proper nouns, up to four codes, distinctive phrases, then one any-term query.
        var queries = new List<string>();
        var anchors = ExtractStrictAnchors(query, isSuppressedTerm);
        // Quoted phrases are wrapped in double quotes again so the search string keeps them as
        // exact phrases.
        foreach (var phrase in anchors.QuotedPhrases)
        {
            queries.Add($"\"{phrase}\"");
        }

        if (anchors.HasQuotedOnlyAnchors)
        {
            // Exact quoted subjects should anchor retrieval without forcing generic
            // proper-noun or topic expansions. The quoted phrase itself is a strict
            // literal constraint, so it is the right seed for candidate discovery.
            return queries.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // The remaining sources read text without substantive quoted spans or the hint tail, so
        // quoted words do not reappear as loose tokens.
        var stripped = anchors.QuotedPhrases.Count > 0
            ? StripQuotedPhrases(query)
            : StripSyntheticAnnotations(query);
        if (IsExactTopicLookup(stripped))
        {
            queries.Add(stripped.Trim());
        }

        queries.AddRange(anchors.ProperNounPhrases.Take(6));
        // Code-like specific terms are added to the extracted identifiers, and the combined list
        // is deduplicated before the cap of four.
        queries.AddRange(anchors.CodeIdentifiers.Concat(specificTerms.Where(IsCodeLikeTerm)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4));
        queries.AddRange(anchors.DistinctivePhrases);
        // Month words that refer to an event bypass the filters below, so "July" in "the July
        // reunion" survives even though it is a common specific term.
        var eventMonths = EventMonthContentTerms(stripped).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tokens come from topic terms, specific terms not contained in any quoted phrase, and raw
        // words of four or more characters; after filtering they are sorted longest first, then
        // alphabetically, and capped at twelve.
        var anyTermTokens = BuildQueryTopicTerms(stripped, isSuppressedTerm)
            .Concat(specificTerms.Where(term =>
                !anchors.QuotedPhrases.Any(quoted => quoted.Contains(term, StringComparison.OrdinalIgnoreCase))))
            .Concat(Regex.Matches(stripped, @"\b[A-Za-z][A-Za-z0-9'-]{3,}\b", RegexOptions.CultureInvariant)
                .Select(match => match.Value.Trim(AnyTermTrimChars)))
            .Where(token => eventMonths.Contains(token) || (
                token.Length >= 4
                && !AnchoredQuestionFillerWords.Contains(token)
                && !LeadingQuestionWords.Contains(token)
                && !IsCommonSpecificTerm(token, isSuppressedTerm)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(term => term.Length)
            .ThenBy(term => term, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToArray();
        // A single token adds nothing beyond the other queries, so the any-term query needs at
        // least two.
        if (anyTermTokens.Length >= 2)
        {
            queries.Add(AnyTermQueryMarker + string.Join(' ', anyTermTokens));
        }

        return queries
            .Where(static q => !string.IsNullOrWhiteSpace(q))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Query set for the topical supplement after adequate pilot evidence. Keep retrieval wide
    /// enough to reach needle-bearing chunks while remaining lexically anchored.
    /// </summary>
    public static IReadOnlyList<string> BuildEvidenceSupplementQueries(
        string? query,
        IReadOnlySet<string> specificTerms,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Sources are added in priority order: quoted phrases, distinctive phrases, proper nouns,
        // topic terms, codes with prefixes, scoped lookup terms, then fixed vocabulary. The final
        // Take(40) runs after deduplication, so later sources are cut first.
        var queries = new List<string>();
        var anchors = ExtractStrictAnchors(query, isSuppressedTerm);

        foreach (var phrase in anchors.QuotedPhrases)
        {
            queries.Add($"\"{phrase}\"");
        }

        // Quoted-only anchors return just the quoted phrases, keeping retrieval literal.
        if (anchors.HasQuotedOnlyAnchors)
        {
            return queries
                .Select(static q => q.Trim())
                .Where(static q => q.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        var stripped = anchors.QuotedPhrases.Count > 0
            ? StripQuotedPhrases(query)
            : StripSyntheticAnnotations(query);

        queries.AddRange(BuildDistinctiveSearchPhrases(stripped, isSuppressedTerm));
        foreach (var phrase in anchors.ProperNounPhrases.Take(6))
        {
            queries.Add(phrase);
        }

        // Up to eight topic terms, longest first, so the most specific words are favoured.
        foreach (var topic in BuildQueryTopicTerms(stripped, isSuppressedTerm)
                     .OrderByDescending(static term => term.Length)
                     .ThenBy(static term => term, StringComparer.OrdinalIgnoreCase)
                     .Take(8))
        {
            queries.Add(topic);
        }

        // Code-like and address-like specific terms join the extracted identifiers; each code also
        // adds its prefix, so "INV-2041-B" adds "INV-2041".
        foreach (var code in anchors.CodeIdentifiers
                     .Concat(specificTerms.Where(t => IsCodeLikeTerm(t) || LooksLikeAddressTerm(t)))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(8))
        {
            queries.Add(code);
            var prefix = CodePrefix(code);
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                queries.Add(prefix);
            }
        }

        // Scoped lookup terms are the specific terms that are neither codes nor addresses but
        // contain a digit or space or have five or more letters, capped at sixteen.
        foreach (var scopedLookupTerm in specificTerms
                     .Where(t => !IsCodeLikeTerm(t)
                                 && !LooksLikeAddressTerm(t)
                                 && LooksLikeScopedLookupTerm(t, isSuppressedTerm))
                     .Take(16))
        {
            queries.Add(scopedLookupTerm);
        }

        // Each keyword family adds a fixed set of related search words; ContainsAny matches whole
        // words with an optional s or es ending, so "deal" also triggers on "deals".
        if (ContainsAny(stripped, "receipt", "receipts", "expense", "expenses", "itemize", "itemized"))
        {
            queries.AddRange(new[] { "receipt", "paid invoice" });
        }

        if (ContainsAny(stripped, "invoice", "invoices", "billing", "charge", "charges", "refund", "payment", "card"))
        {
            queries.AddRange(new[] { "invoice", "charge", "refund", "payment" });
        }

        if (ContainsAny(stripped, "offer", "offers", "deal", "deals", "quote", "quotes", "compare", "comparison", "option", "options", "backup", "leverage"))
        {
            queries.AddRange(new[] { "offer", "quote", "backup", "deposit" });
        }

        if (ContainsAny(stripped, "account", "case", "claim", "warranty", "legal", "dispute", "evidence", "brief", "packet", "deadline", "missing"))
        {
            queries.AddRange(new[] { "account", "case", "claim", "warranty", "deadline", "missing", "authorization" });
        }

        return queries
            .Select(static q => q.Trim())
            .Where(static q => q.Length >= 3)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();
    }

    /// <summary>
    /// A few adjacent-word phrases from the query, longest first, containing no common topic or
    /// specific terms. Queried alone they match only chunks whose words sit next to each other.
    /// </summary>
    public static IReadOnlyList<string> BuildDistinctiveSearchPhrases(
        string? query,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Blank input gives no phrases; tokens are words of three or more characters that start
        // with a letter, trimmed of edge apostrophes and hyphens.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }

        var tokens = Regex.Matches(query, @"\b[A-Za-z][A-Za-z0-9'-]{2,}\b", RegexOptions.CultureInvariant)
            .Select(match => match.Value.Trim('\'', '-'))
            // Strip a possessive suffix so "X's" phrase-queries as "X".
            .Select(static token => token.EndsWith("'s", StringComparison.OrdinalIgnoreCase)
                ? token[..^2]
                : token)
            .ToArray();

        var phrases = new List<string>();
        // Windows of three and then two consecutive tokens are formed, and a window is dropped
        // entirely when any of its words is a common topic or specific term. Windows can span
        // punctuation, since punctuation is not tokenized.
        for (var length = 3; length >= 2; length--)
        {
            for (var start = 0; start <= tokens.Length - length; start++)
            {
                var window = tokens.Skip(start).Take(length).ToArray();
                if (window.Any(token => IsCommonQueryTopicTerm(token) || IsCommonSpecificTerm(token, isSuppressedTerm)))
                {
                    continue;
                }

                phrases.Add(string.Join(' ', window));
            }
        }

        // For example, "Compare the Elm Street lease renewal terms" yields "Street lease renewal",
        // "lease renewal terms", "Elm Street lease" and "lease renewal". Phrases are ranked by
        // word count and then length, and the stable sort keeps the first-seen of the tied
        // 13-character pairs.
        return phrases
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static phrase => phrase.Split(' ').Length)
            .ThenByDescending(static phrase => phrase.Length)
            .Take(4)
            .ToArray();
    }

    /// <summary>
    /// True when the query asks for an exhaustive, sourced or historical view (everything,
    /// evidence, timelines, disputes, deadlines, open loops, ...), which needs the whole thread
    /// behind a hit rather than a short pilot excerpt.
    /// </summary>
    public static bool ShouldExpandThreadEvidence(string? query)
    {
        // Terms are matched as whole words with an optional s or es ending, so "case" matches
        // "cases", while multi-word entries such as "open loops" must appear with that exact
        // spacing. A null or empty query gives false.
        return ContainsAny(
            query,
            "all", "every", "itemize", "compare", "compile", "evidence", "source", "sources", "source-cited",
            "citation", "citations", "cite", "cited", "timeline", "history", "saga", "packet", "brief", "report",
            "options", "offers", "receipts", "invoices", "dispute", "case", "deadline", "deadlines", "access",
            "schedule", "commitment", "commitments", "relationship", "relationships", "who sent", "sender",
            "backup", "leverage", "open loops", "what changed");
    }

    public static IReadOnlySet<string> BuildEvidenceTermSet(string? query)
    {
        // Unlike ContainsAny, triggers here are plain case-insensitive substrings with no word
        // boundary, so "card" also triggers inside a longer word. Several families can fire
        // together, and the set merges their values.
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddIfQueryContains(
            terms,
            query,
            new[] { "receipt", "receipts", "expense", "expenses", "itemize" },
            new[] { "receipt", "receipts", "paid", "total" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "invoice", "invoices", "billing", "charge", "charges", "refund", "payment", "card" },
            new[] { "invoice", "charge", "charged", "refund", "payment", "paid", "card" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "offer", "offers", "deal", "deals", "quote", "quotes", "compare", "comparison", "option", "options" },
            new[] { "offer", "quote", "deposit", "apr", "rate", "promo", "expires", "ends", "through", "available", "price", "total", "otd", "trade", "payoff", "order" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "account", "case", "claim", "warranty", "legal", "dispute", "evidence", "brief", "packet" },
            new[] { "account", "case", "claim", "warranty", "authorized", "authorization", "administrator", "missing", "deadline" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "deadline", "missing", "open loop", "open loops", "commitment", "commitments" },
            new[] { "deadline", "missing", "provide", "upload", "send", "confirm" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "renewal", "packet" },
            new[] { "renewal", "packet", "deadline", "due", "invoice" });

        AddIfQueryContains(
            terms,
            query,
            new[] { "schedule", "estimate", "signed estimate", "relationship", "relationships" },
            new[] { "schedule", "estimate", "signed", "confirm", "confirmation", "noon", "relationship" });

        return terms;
    }

    public static IReadOnlySet<string> BuildQueryTopicTerms(
        string? query,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // Topic terms are words of three or more characters that are not common topic or specific
        // terms; the first 32 distinct ones are kept.
        query = StripSyntheticAnnotations(query);
        if (string.IsNullOrWhiteSpace(query))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var terms = Regex.Matches(query, @"\b[A-Za-z][A-Za-z0-9'-]{2,}\b", RegexOptions.CultureInvariant)
            .Select(match => match.Value.Trim('\'', '-'))
            .Where(term => term.Length >= 3
                           && !IsCommonQueryTopicTerm(term)
                           && !IsCommonSpecificTerm(term, isSuppressedTerm))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(32)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Phone-text wording adds the term "sms", which can push the set past 32 together with the
        // month terms added below.
        if (ContainsAny(query, "phone-text", "phone text", "text message", "text-message", "group text", "group-text"))
        {
            terms.Add("sms");
        }

        foreach (var content in EventMonthContentTerms(query))
        {
            terms.Add(content);
        }

        return terms;
    }

    /// <summary>
    /// Month words that are not governed by a message-date word (e.g. "in", "since", "last")
    /// refer to an event rather than to when messages were sent, so they stay content terms.
    /// </summary>
    public static IReadOnlyList<string> EventMonthContentTerms(string? query)
    {
        // For example, in "trip booked in June for the July reunion", "June" follows "in" and is
        // skipped, while "July" follows "the" and is returned. Matches keep their original case
        // and may repeat.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }

        var terms = new List<string>();
        foreach (Match match in MonthWordPattern.Matches(query))
        {
            if (!LooksLikeMessageDateReference(query, match))
            {
                terms.Add(match.Value);
            }
        }

        return terms;
    }

    public static IReadOnlySet<string> BuildDiscriminativeQueryTerms(
        IReadOnlyList<ContextItem> items,
        IReadOnlySet<string> queryTopicTerms)
    {
        // Either input being empty gives an empty set.
        if (items.Count == 0 || queryTopicTerms.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Each topic term is counted over all items; terms that match no item are dropped, and the
        // rarest come first, so a term found in 2 items ranks ahead of one found in 5. Ties go to
        // the longer term, and at most eight are kept.
        return queryTopicTerms
            .Select(term => new
            {
                Term = term,
                Matches = items.Count(item => SpecificTermMatches(item.Text, term))
            })
            .Where(candidate => candidate.Matches > 0)
            .OrderBy(candidate => candidate.Matches)
            .ThenByDescending(candidate => candidate.Term.Length)
            .Take(8)
            .Select(candidate => candidate.Term)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlySet<string> BuildSpecificEvidenceTerms(
        string? query,
        IEnumerable<string> supportingTexts,
        Func<string, bool>? isSuppressedTerm = null)
    {
        // A null query is allowed here: it becomes an empty string, and AddSpecificTermsFromText
        // returns at once on blank text.
        query = StripSyntheticAnnotations(query);
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The query adds codes, addresses and proper nouns, but the supporting texts (the first
        // twelve) add only codes and addresses.
        AddSpecificTermsFromText(query, terms, includeProperNouns: true, isSuppressedTerm);

        foreach (var supportingText in supportingTexts.Take(12))
        {
            AddSpecificTermsFromText(supportingText, terms, includeProperNouns: false, isSuppressedTerm);
        }

        // Terms under three characters are dropped; codes sort first, then addresses, then shorter
        // terms, and at most 80 remain.
        return terms
            .Where(term => term.Length >= 3)
            .OrderByDescending(static term => IsCodeLikeTerm(term))
            .ThenByDescending(static term => LooksLikeAddressTerm(term))
            .ThenBy(static term => term.Length)
            .Take(80)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlySet<string> BuildSupportingSpecificEvidenceTerms(
        IEnumerable<string> supportingTexts,
        Func<string, bool>? isSuppressedTerm = null)
    {
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the first eight supporting texts are read, and they do add proper nouns; common
        // specific terms are filtered afterwards.
        foreach (var supportingText in supportingTexts.Take(8))
        {
            AddSpecificTermsFromText(supportingText, terms, includeProperNouns: true, isSuppressedTerm);
        }

        return terms
            .Where(term => term.Length >= 3 && !IsCommonSpecificTerm(term, isSuppressedTerm))
            .OrderByDescending(static term => IsCodeLikeTerm(term))
            .ThenByDescending(static term => LooksLikeAddressTerm(term))
            .ThenBy(static term => term.Length)
            .Take(80)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> ExtractProperNounPhrases(
        string? text,
        Func<string, bool>? isSuppressedTerm = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var matches = new List<string>();
        // Matches runs of one to four capitalized words, each of three or more characters, made of
        // letters, digits, &, ', . or -.
        foreach (Match match in Regex.Matches(
                     text,
                     @"\b(?:[A-Z][A-Za-z0-9&'.-]{2,})(?:\s+[A-Z][A-Za-z0-9&'.-]{2,}){0,3}\b",
                     RegexOptions.CultureInvariant))
        {
            // For example, "What did Harbor Point Services send?" yields the match "What", which
            // strips to empty and is rejected, and "Harbor Point Services", which is kept.
            var atSentenceStart = IsSentenceStart(text, match.Index);
            // Leading question and instruction words are not part of a name; at a sentence start
            // other common leading words are stripped as well.
            var normalized = StripLeadingQuestionWords(NormalizeWhitespace(match.Value));
            if (atSentenceStart)
            {
                normalized = StripLeadingSentenceCommonWords(normalized);
            }

            // The whole phrase, not each word, is checked against the common specific terms.
            if (normalized.Length >= 4 && !IsCommonSpecificTerm(normalized, isSuppressedTerm))
            {
                matches.Add(normalized);
            }
        }

        return matches.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static IReadOnlyList<string> ExtractStrictProperNounAnchors(
        string? text,
        Func<string, bool>? isSuppressedTerm = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var anchors = new List<string>();
        // Uses the same pattern and stripping as ExtractProperNounPhrases, with two stricter
        // rejections below.
        foreach (Match match in Regex.Matches(
                     text,
                     @"\b(?:[A-Z][A-Za-z0-9&'.-]{2,})(?:\s+[A-Z][A-Za-z0-9&'.-]{2,}){0,3}\b",
                     RegexOptions.CultureInvariant))
        {
            var atSentenceStart = IsSentenceStart(text, match.Index);
            var normalized = StripLeadingQuestionWords(NormalizeWhitespace(match.Value));
            if (atSentenceStart)
            {
                normalized = StripLeadingSentenceCommonWords(normalized);
            }

            if (normalized.Length < 4 || IsCommonSpecificTerm(normalized, isSuppressedTerm))
            {
                continue;
            }

            var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "Birchwood called." gives a single word at a sentence start, which is skipped here
            // though ExtractProperNounPhrases keeps it.
            if (atSentenceStart && tokens.Length == 1)
            {
                // A single capitalized word at a sentence start is only capitalized by position.
                continue;
            }

            // A lone "ABC" in mid-sentence is skipped, while "ABC Holdings" stays because it has
            // two words.
            if (tokens.Length == 1 && IsShortAllCapsAcronym(tokens[0]))
            {
                // A lone short acronym is too generic to be a strict anchor.
                continue;
            }

            anchors.Add(normalized);
        }

        return anchors
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Exactly two to four characters, all ASCII capitals; "AB1" fails because of the digit.
    /// </summary>
    private static bool IsShortAllCapsAcronym(string token) =>
        token.Length is >= 2 and <= 4 && token.All(static c => c is >= 'A' and <= 'Z');

    /// <summary>
    /// Walks back over whitespace; true at the start of the text or after a newline, period,
    /// exclamation mark, question mark, colon or semicolon, so a period ending an abbreviation also
    /// counts.
    /// </summary>
    private static bool IsSentenceStart(string text, int index)
    {
        var previous = index - 1;
        while (previous >= 0 && char.IsWhiteSpace(text[previous]))
        {
            previous--;
        }

        return previous < 0 || (text[previous] is '\n' or '\r' or '.' or '!' or '?' or ':' or ';');
    }

    /// <summary>
    /// Leading words are dropped while they are question words, filler or common topic terms.
    /// "Invoice Harbor Point" becomes "Harbor Point", and a phrase made only of such words becomes
    /// empty, which the callers then reject by length.
    /// </summary>
    private static string StripLeadingSentenceCommonWords(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return string.Empty;
        }

        var tokens = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToArray();
        var skip = 0;
        while (skip < tokens.Length
               && (LeadingQuestionWords.Contains(tokens[skip])
                   || AnchoredQuestionFillerWords.Contains(tokens[skip])
                   || IsCommonQueryTopicTerm(tokens[skip])))
        {
            skip++;
        }

        return skip == 0 ? phrase : string.Join(' ', tokens.Skip(skip));
    }

    /// <summary>
    /// Removes the run of leading question and instruction words ("What", "Which", "Please",
    /// "Show", ...) from a capitalized phrase, since they are not part of a name.
    /// </summary>
    public static string StripLeadingQuestionWords(string phrase)
    {
        // The phrase is returned unchanged, original spacing included, when its first word is not
        // a leading word; "Please Show Harbor" becomes "Harbor".
        var tokens = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToArray();
        var skip = 0;
        while (skip < tokens.Length && LeadingQuestionWords.Contains(tokens[skip]))
        {
            skip++;
        }

        return skip == 0 ? phrase : string.Join(' ', tokens.Skip(skip));
    }

    /// <summary>
    /// The count stops at three, so results range from 0 to 3.
    /// </summary>
    public static int CountSpecificTermOverlap(string? text, IReadOnlySet<string> specificTerms)
    {
        if (specificTerms.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var matches = 0;
        foreach (var term in specificTerms)
        {
            if (SpecificTermMatches(text, term))
            {
                matches++;
                if (matches >= 3)
                {
                    return matches;
                }
            }
        }

        return matches;
    }

    public static bool SpecificTermMatches(string? text, string? term)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return false;
        }

        // Short acronym/code terms need boundary-sensitive, case-sensitive matching so they do
        // not match inside longer words.
        const int AcronymOrMonthMaximumCharacters = 3;
        // For example, "PO" matches "PO 55" but not "Post" or "po"; a term with no letters, like
        // "42", also takes this case-sensitive path.
        if (term.Length <= AcronymOrMonthMaximumCharacters && term.All(static c => !char.IsLetter(c) || char.IsUpper(c)))
        {
            return Regex.IsMatch(
                text!,
                $"(?<![A-Za-z0-9]){Regex.Escape(term)}(?![A-Za-z0-9])",
                RegexOptions.CultureInvariant);
        }

        // Other short single-token terms also require word-bounded matching, case-insensitively.
        const int ShortTermMaximumCharacters = 4;
        // A lowercase term such as "elm" comes here and matches "Elm St" but not "helmet".
        if (term.Length <= ShortTermMaximumCharacters && !term.Any(char.IsWhiteSpace))
        {
            return Regex.IsMatch(
                text!,
                $"(?<![A-Za-z0-9]){Regex.Escape(term)}(?![A-Za-z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Longer terms and terms with spaces use plain substring search, so "lease" also matches
        // "released".
        return text!.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts evidence terms found in text, stopping at three, so results range from 0 to 3.
    /// </summary>
    public static int CountEvidenceTermOverlap(string? text, IReadOnlySet<string> evidenceTerms)
    {
        if (evidenceTerms.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var matches = 0;
        foreach (var term in evidenceTerms)
        {
            if (EvidenceTermMatches(text, term))
            {
                matches++;
                if (matches >= 3)
                {
                    return matches;
                }
            }
        }

        return matches;
    }

    public static bool EvidenceTermMatches(string? text, string term)
    {
        // "apr" counts as a standalone uppercase "APR", or in any case when "rate", "finance",
        // "financing", "promo" or "offer" follows within 32 characters, so a date like "Apr 3"
        // alone does not count.
        if (term.Equals("apr", StringComparison.OrdinalIgnoreCase))
        {
            return Regex.IsMatch(text!, @"(?<![A-Za-z0-9])APR(?![A-Za-z0-9])", RegexOptions.CultureInvariant)
                || Regex.IsMatch(
                    text!,
                    @"(?<![A-Za-z0-9])apr(?![A-Za-z0-9]).{0,32}\b(?:rate|finance|financing|promo|offer)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Matching is word-bounded and case-insensitive with no plural allowance, which is why the
        // evidence lists carry both "receipt" and "receipts".
        var pattern = @"(?<![A-Za-z0-9])" + Regex.Escape(term) + @"(?![A-Za-z0-9])";
        return Regex.IsMatch(text!, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static string? ExtractSubjectFromItemText(string? itemText)
    {
        if (string.IsNullOrWhiteSpace(itemText))
        {
            return null;
        }

        // Takes the shortest run of 1 to 200 non-newline characters after "Subject: " that ends at
        // a period followed by whitespace or the end. "Subject: v1.2 update. Body" gives "v1.2
        // update"; a subject with no such period gives null.
        var match = Regex.Match(
            itemText,
            @"Subject: (?<subject>[^\r\n]{1,200}?)\.(?:\s|$)",
            RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["subject"].Value : null;
    }

    /// <summary>
    /// Counts terms found in the subject line, stopping at three, with 0 when the text has no
    /// extractable subject.
    /// </summary>
    public static int SubjectTermOverlap(string? itemText, IReadOnlySet<string> terms)
    {
        if (terms.Count == 0 || string.IsNullOrWhiteSpace(itemText))
        {
            return 0;
        }

        var subject = ExtractSubjectFromItemText(itemText);
        if (string.IsNullOrWhiteSpace(subject))
        {
            return 0;
        }

        var matches = 0;
        foreach (var term in terms)
        {
            if (SpecificTermMatches(subject, term))
            {
                matches++;
                if (matches >= 3)
                {
                    break;
                }
            }
        }

        return matches;
    }

    public static (DateTime Start, DateTime End)? TryInferMonthRange(string? query, DateTimeOffset now)
    {
        // Only the first month word is considered, and if it is not preceded by a message-date
        // word the result is null even when a later month is.
        var match = MonthWordPattern.Match(query!);
        if (!match.Success || !LooksLikeMessageDateReference(query!, match))
        {
            return null;
        }

        var monthNumber = MonthNumber(match.Value);
        if (monthNumber is null)
        {
            return null;
        }

        // The year is the first standalone 20xx in the query, or else the current year.
        var yearMatch = Regex.Match(query!, @"\b20\d{2}\b", RegexOptions.CultureInvariant);
        var year = yearMatch.Success ? int.Parse(yearMatch.Value, CultureInfo.InvariantCulture) : now.Year;
        // "last" is a substring check anywhere in the query. With now in March 2025, "emails from
        // last November" has 11 greater than 3 and no explicit year, so it becomes 2024-11-01 to
        // 2024-12-01 UTC.
        if (query!.Contains("last", StringComparison.OrdinalIgnoreCase) &&
            monthNumber > now.Month &&
            !yearMatch.Success)
        {
            year--;
        }

        // The range runs from midnight UTC on the first of the month to midnight UTC on the first
        // of the next month.
        var start = new DateTime(year, monthNumber.Value, 1, 0, 0, 0, DateTimeKind.Utc);
        return (start, start.AddMonths(1));
    }

    public static bool LooksLikeMessageDateReference(string query, Match month)
    {
        var before = query[..month.Index].TrimEnd();
        // The prior word is the last run of letters or apostrophes right before the month. For
        // "since May" that is "since", but for "from 3 May" the text ends in a digit, the group is
        // empty and the result is false.
        var priorWord = Regex.Match(before, @"([A-Za-z']+)\s*$", RegexOptions.CultureInvariant).Groups[1].Value;
        return MessageDateGoverningWords.Contains(priorWord);
    }

    public static bool IsCodeLikeTerm(string? term)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return false;
        }

        var value = term.Trim();
        // ISO dates such as "2026-07" would match the code pattern's digit-dash form, so they are
        // excluded first.
        if (IsoDatePattern.IsMatch(value))
        {
            return false;
        }

        // IsMatch searches anywhere, so any string containing a code shape counts, such as "see
        // INV-2041".
        return CodeLikeTermPattern.IsMatch(value);
    }

    private static IReadOnlyList<string> ExtractCodeIdentifiers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // Each value is trimmed, ISO dates are dropped, values are deduplicated
        // case-insensitively, and at most eight are returned.
        return CodeLikeTermPattern.Matches(text)
            .Select(static match => match.Value.Trim())
            .Where(static value => !IsoDatePattern.IsMatch(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
    }

    /// <summary>
    /// A term that reads as a street address: a 2-6 digit number followed by whitespace, or a
    /// street-type word (Ave, Street, Rd, ...) as a whole word.
    /// </summary>
    public static bool LooksLikeAddressTerm(string? term) =>
        Regex.IsMatch(
            term!,
            @"\d{2,6}\s+|\b(?:Ave|Avenue|St|Street|Rd|Road|Dr|Drive|Ln|Lane|Way|Blvd|Boulevard|Court|Ct)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool LooksLikeScopedLookupTerm(string? term, Func<string, bool>? isSuppressedTerm = null)
    {
        // Blank terms and terms longer than 64 characters are rejected.
        if (string.IsNullOrWhiteSpace(term) || term.Length > 64)
        {
            return false;
        }

        if (IsCommonSpecificTerm(term, isSuppressedTerm))
        {
            return false;
        }

        // A digit or inner space makes a term specific enough at any length; otherwise five or
        // more characters are needed.
        if (term.Any(char.IsDigit) || term.Any(char.IsWhiteSpace))
        {
            return true;
        }

        return term.Length >= 5;
    }

    public static string? CodePrefix(string? term)
    {
        // Expects a non-null term; the last dash must have at least three characters before it.
        // "INV-2041-B" gives "INV-2041", while "AB-12" and a term with no dash give null.
        var dash = term!.LastIndexOf('-');
        return dash > 2 ? term[..dash] : null;
    }

    /// <summary>
    /// Detects evidence-dense signals: monetary amounts, percentages, transaction / deadline
    /// vocabulary, explicit calendar dates, or weekday names.
    /// </summary>
    public static bool ContainsEvidenceDenseSignals(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Signals are dollar amounts, percentages, transaction or deadline words, a month name
        // followed by a one- or two-digit day ("May 12"), or a weekday name; all are
        // case-insensitive.
        return Regex.IsMatch(
            text,
            @"\$\d[\d,]*(?:\.\d{2})?|\b\d+(?:\.\d+)?%|\b(?:invoice|receipt|total|charged?|refund|deposit|quote|offer|case|claim|warranty|deadline|account|confirmation|confirmed|pending|appointment|authorization|authorized|missing|paid|payment|due|expires?|through|before|after|access|schedule|estimate|signed|relationship|headcount|attendees?|participants?)\b|\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\s+\d{1,2}\b|\b(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Heuristic: does this chunk itself aggregate a quoted-reply chain? Two or more reply
    /// headers, or one header together with at least three ">>" quoted lines, mark a chunk
    /// stitched from several messages of a flattened thread.
    /// </summary>
    public static bool LooksLikeQuotedThreadAggregate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Two reply headers are enough on their own.
        var headerCount = QuotedReplyHeaderPattern.Matches(text).Count;
        if (headerCount >= 2)
        {
            return true;
        }

        var quotedLineCount = 0;
        // Splitting on '\n' leaves a '\r' at line ends, which does not affect the ">>" prefix
        // check after TrimStart.
        foreach (var line in text.Split('\n'))
        {
            if (line.TrimStart().StartsWith(">>", StringComparison.Ordinal))
            {
                quotedLineCount++;
            }
        }

        return headerCount >= 1 && quotedLineCount >= 3;
    }

    /// <summary>
    /// Strips any chain of reply/forward prefixes ("Re:", "Fw:", "AW:", "Re: Fwd: ") case-
    /// insensitively, then collapses whitespace and lowercases. Used to tell when a search hit's
    /// subject belongs to the same conversation as another subject.
    /// </summary>
    public static string NormalizeThreadSubject(string? subject)
    {
        // Null becomes empty; prefixes are removed one at a time until none is left, so "RE: Fwd:
        // Lease   Plan" becomes "lease plan".
        var normalized = (subject ?? string.Empty).Trim();
        while (true)
        {
            var stripped = Regex.Replace(
                normalized,
                @"^(re|fw|fwd|aw|sv)\s*:\s*",
                string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (stripped == normalized)
            {
                break;
            }

            normalized = stripped;
        }

        return Regex.Replace(normalized.ToLowerInvariant(), @"\s+", " ").Trim();
    }

    public static string NormalizeSubjectKey(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        // Strip a possibly-stacked run of reply/forward prefixes ("Re:", "RE:", "Fwd:", or
        // "Re: Fwd:").
        var normalized = NormalizeWhitespace(subject);
        while (normalized.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase))
        {
            // The first colon is the prefix's own colon because StartsWith just matched it.
            var colon = normalized.IndexOf(':');
            normalized = normalized[(colon + 1)..].Trim();
        }

        return normalized;
    }

    public static bool ContainsAny(string? value, params string[] terms)
    {
        // Null or empty values give false; each term is matched with a cached whole-word pattern
        // that also accepts an s or es ending.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        return terms.Any(term => WholeTermPattern(term).IsMatch(value));
    }

    /// <summary>
    /// Collapses every whitespace run, including newlines and tabs, to one space and trims the
    /// ends.
    /// </summary>
    public static string NormalizeWhitespace(string value) =>
        Regex.Replace(value, @"\s+", " ", RegexOptions.CultureInvariant).Trim();

    public static bool IsCommonQueryTopicTerm(string term)
    {
        // An empty or whitespace-only term counts as common, so blank tokens never survive the
        // filters that use this.
        var normalized = term.Trim().ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return true;
        }

        // Matching is exact on the lowercased, trimmed term; plurals count only where listed, such
        // as "offer" and "offers".
        switch (normalized)
        {
            case "about": case "above": case "after": case "again": case "against": case "all": case "also":
            case "and": case "any": case "are": case "been": case "before": case "being": case "below":
            case "between": case "both": case "but": case "can": case "could": case "alias": case "aliases":
            case "bracket": case "brackets": case "build": case "cited": case "citation": case "citations":
            case "cite": case "compare": case "compile": case "communication": case "communications":
            case "confirmed": case "confirmation": case "context": case "current": case "decide": case "detail":
            case "details": case "distinguish": case "document": case "draft": case "each": case "email":
            case "emailed": case "every": case "find": case "first": case "for": case "from": case "give":
            case "grab": case "had": case "has": case "have": case "having": case "help": case "including":
            case "into": case "itemize": case "last": case "latest": case "make": case "keep": case "message":
            case "messages": case "more": case "moving": case "need": case "new": case "not": case "number":
            case "off": case "old": case "older": case "one": case "only": case "out": case "paid": case "please":
            case "possibly": case "recent": case "reply": case "report": case "request": case "respond":
            case "response": case "say": case "says": case "search": case "send": case "sent": case "show":
            case "some": case "source": case "sources": case "subject": case "that": case "the": case "their":
            case "them": case "then": case "there": case "these": case "this": case "through": case "text":
            case "texted": case "tell": case "trying": case "update": case "updates": case "use": case "used":
            case "want": case "was": case "were": case "what": case "when": case "which": case "with":
            case "without": case "user": case "verbatim": case "work": case "would": case "you": case "your":
            case "january": case "february": case "march": case "april": case "may": case "june": case "july":
            case "august": case "september": case "october": case "november": case "december":
            case "jan": case "feb": case "mar": case "apr": case "jun": case "jul": case "aug": case "sep":
            case "sept": case "oct": case "nov": case "dec": case "trip": case "offer": case "offers": case "deal":
            case "deals": case "quote": case "quotes": case "option": case "options": case "receipt":
            case "receipts": case "expense": case "expenses": case "invoice": case "invoices": case "billing":
            case "charge": case "charges": case "deposit": case "deposits": case "payment": case "payments":
            case "refund": case "refunds": case "card": case "account": case "actual": case "case":
            case "channels": case "claim": case "claims": case "conflicting": case "facts": case "warranty":
            case "deadline": case "evidence": case "saga":
                return true;
        }

        return false;
    }

    public static bool IsCommonSpecificTerm(string term, Func<string, bool>? isSuppressedTerm = null)
    {
        var normalized = term.Trim().ToLowerInvariant();
        // A possessive is dropped first, so "Subject's" is tested as "subject".
        if (normalized.EndsWith("'s", StringComparison.Ordinal))
        {
            normalized = normalized[..^2];
        }

        // Substring and prefix rules reject any term containing "message evidence" or "pipeline",
        // or starting with "excerpt" or "subject".
        if (normalized.Contains("message evidence", StringComparison.Ordinal)
            || normalized.Contains("pipeline", StringComparison.Ordinal)
            || normalized.StartsWith("excerpt", StringComparison.Ordinal)
            || normalized.StartsWith("subject", StringComparison.Ordinal))
        {
            return true;
        }

        // The caller's predicate receives the trimmed, lowercased and possessive-stripped form.
        if (isSuppressedTerm is not null && isSuppressedTerm(normalized))
        {
            return true;
        }

        switch (normalized)
        {
            case "lanverel": case "thursday": case "mailtype": case "personal": case "receipts": case "saturday":
            case "february": case "november": case "december": case "use lanverel": case "notification":
            case "context build": case "notifications": case "context build-pack": case "build-pack": case "from":
            case "cite": case "tags": case "work": case "sent": case "june": case "july": case "sept": case "please":
            case "thanks": case "stream": case "source": case "record": case "monday": case "sunday": case "friday":
            case "august": case "latest": case "thank": case "email": case "march": case "april": case "subject":
            case "routing": case "sources": case "records": case "receipt": case "tuesday": case "january":
            case "october": case "current": case "message": case "message evidence email": case "knowledgeworthy":
            case "knowledge worthy": case "important": case "wednesday": case "september": case "may": case "jan":
            case "jun": case "feb": case "mar": case "apr": case "jul": case "aug": case "sep": case "oct": case "nov":
            case "dec":
                return true;
        }

        return false;
    }

    private static void AddSpecificTermsFromText(
        string? text,
        HashSet<string> terms,
        bool includeProperNouns,
        Func<string, bool>? isSuppressedTerm)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Each code is added along with its prefix, when that prefix has two or more characters.
        foreach (Match match in CodeLikeTermPattern.Matches(text))
        {
            var code = match.Value.Trim();
            if (IsoDatePattern.IsMatch(code))
            {
                continue;
            }

            terms.Add(code);
            var prefix = CodePrefix(code);
            if (!string.IsNullOrWhiteSpace(prefix) && prefix.Length >= 2)
            {
                terms.Add(prefix);
            }
        }

        // Addresses are a 2-6 digit number, up to four capitalized words, and a street-type word.
        // "12 Harbor Point Rd" adds the whole address plus "Harbor" and "Point"; "12" and "Rd" are
        // too short.
        foreach (Match match in Regex.Matches(
                     text,
                     @"\b\d{2,6}\s+(?:[A-Z][A-Za-z0-9'.-]*\s+){0,4}(?:Ave|Avenue|St|Street|Rd|Road|Dr|Drive|Ln|Lane|Way|Blvd|Boulevard|Court|Ct)\b",
                     RegexOptions.CultureInvariant))
        {
            var address = NormalizeWhitespace(match.Value);
            terms.Add(address);
            foreach (var token in address
                         .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                         .Where(token => token.Length >= 4 && !IsCommonSpecificTerm(token, isSuppressedTerm)))
            {
                terms.Add(token);
            }
        }

        // Proper nouns are added only when the caller asks for them; the query-plus-support
        // builder asks only for the query text.
        if (!includeProperNouns)
        {
            return;
        }

        foreach (var phrase in ExtractProperNounPhrases(text, isSuppressedTerm))
        {
            terms.Add(phrase);
        }
    }

    private static void AddIfQueryContains(
        HashSet<string> terms,
        string? query,
        IReadOnlyList<string> triggers,
        IReadOnlyList<string> values)
    {
        // Expects a non-null query; any single trigger found as a substring adds every value.
        if (!triggers.Any(trigger => query!.Contains(trigger, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        foreach (var value in values)
        {
            terms.Add(value);
        }
    }

    /// <summary>
    /// Only the first three letters are compared, so "sept" and "September" both map to 9.
    /// </summary>
    private static int? MonthNumber(string month) =>
        month[..Math.Min(month.Length, 3)].ToLowerInvariant() switch
        {
            "jan" => 1,
            "feb" => 2,
            "mar" => 3,
            "apr" => 4,
            "may" => 5,
            "jun" => 6,
            "jul" => 7,
            "aug" => 8,
            "sep" => 9,
            "oct" => 10,
            "nov" => 11,
            "dec" => 12,
            _ => null,
        };

    private static Regex WholeTermPattern(string term)
    {
        // A cache hit skips building a new regex for repeated ContainsAny terms.
        if (WholeTermPatterns.TryGetValue(term, out var cached))
        {
            return cached;
        }

        // The lookarounds treat any Unicode letter or digit as part of a word, and the optional s
        // or es ending lets singular terms match plurals. The key is the term as passed, but the
        // pattern uses the trimmed term.
        var pattern = new Regex(
            @"(?<![\p{L}\p{N}])" + Regex.Escape(term.Trim()) + @"(?:s|es)?(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Once 512 patterns are cached, new ones are still built and returned but not stored; two
        // threads building the same pattern both succeed, and TryAdd keeps one of them.
        if (WholeTermPatterns.Count < 512)
        {
            WholeTermPatterns.TryAdd(term, pattern);
        }

        return pattern;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Knowledge;

/// <summary>
/// Exact strings from the query that should dominate over semantic similarity when heuristics fire.
/// </summary>
public sealed record ContextQueryAnchors(
    IReadOnlyList<string> QuotedPhrases,
    IReadOnlyList<string> CodeIdentifiers,
    IReadOnlyList<string> ProperNounPhrases,
    IReadOnlyList<string> DistinctivePhrases,
    IReadOnlyList<string>? StrictProperNounAnchors = null)
{
    /// <summary>
    /// StrictProperNounAnchors is an empty array rather than null, so EffectiveStrictProperNouns
    /// does not fall back to ProperNounPhrases and every Has* flag here is false.
    /// </summary>
    public static ContextQueryAnchors Empty { get; } = new(
        Array.Empty<string>(),
        Array.Empty<string>(),
        Array.Empty<string>(),
        Array.Empty<string>(),
        Array.Empty<string>());

    /// <summary>
    /// Strict proper-noun anchors for retrieval (lexical OR-term and query-adaptive
    /// distribution). Schema-style queries ("identify all people, locations,
    /// events") populate <see cref="ProperNounPhrases"/> with generic English
    /// abstractions whose plural forms may never appear in the document;
    /// requiring at least one of those to surface would zero out otherwise
    /// relevant candidates. Callers that opt into schema extraction set this
    /// field to an empty list so the re-ranker and concept-block admission can
    /// rely on retrieval breadth alone.
    /// </summary>
    public IReadOnlyList<string> EffectiveStrictProperNouns =>
        StrictProperNounAnchors ?? ProperNounPhrases;

    /// <summary>
    /// Only quoted phrases and code identifiers count; proper-noun and distinctive phrases never
    /// make this true.
    /// </summary>
    public bool HasLiteralAnchor => QuotedPhrases.Count > 0 || CodeIdentifiers.Count > 0;

    /// <summary>
    /// At least one high-priority anchor (quoted text, code identifier, or non-generic proper noun).
    /// </summary>
    public bool HasStrictNamedAnchors =>
        QuotedPhrases.Count > 0 ||
        CodeIdentifiers.Count > 0 ||
        EffectiveStrictProperNouns.Count > 0;

    /// <summary>
    /// Quote-only queries (no identifiers or proper nouns): exact-match motor active before quote cap.
    /// </summary>
    public bool HasQuotedOnlyAnchors =>
        QuotedPhrases.Count > 0 &&
        CodeIdentifiers.Count == 0 &&
        EffectiveStrictProperNouns.Count == 0;
}

/// <summary>
/// Share of the query's IDF weight matched by a candidate.
/// </summary>
public readonly record struct ContextIdfCoverage(
    double CoverageRatio,
    double MatchedWeight,
    double TotalWeight,
    int MatchedCount,
    int TotalTerms);

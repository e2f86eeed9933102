/*
 * Filters, ranks and trims a list of context items so that they fit a token budget for one query.
 * TrimToBudget runs the stages in a fixed order: quoted-phrase and strict-anchor gates, a
 * discriminative-term gate, a layered sort, an optional rebuild of the order for thread-expanding
 * queries, group and lane interleaving, and finally greedy packing by estimated tokens. The
 * private scoring helpers are pure functions of item text, tags and query term sets, and several
 * stages call them. State lives only in locals captured by TrimToBudget's local functions for the
 * length of one call. EnforceSourceCap is a separate public filter that callers can apply to an
 * already ordered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// The only static data are the tag-prefix constants and the default prefix list, so results depend
/// only on the arguments passed in.
/// </summary>
public static class ContextPackTrimmer
{
    /// <summary>
    /// Prefixes are compared with ordinal, case-sensitive StartsWith, so a tag must begin with
    /// exactly this text to count.
    /// </summary>
    public const string ThreadTagPrefix = "thread:";
    public const string GroupTagPrefix = "group:";
    public const string LaneTagPrefix = "lane:";

    /// <summary>
    /// An item's group is its first tag, in the item's tag order, that starts with either prefix.
    /// DiversifyGroups falls back to this list when given null or an empty list.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultGroupTagPrefixes = new[] { ThreadTagPrefix, GroupTagPrefix };

    /// <summary>
    /// All four conditions must hold: the item is message-evidence, the query asks for a
    /// comparison, the text is not a quoted thread aggregate, and the cue score reaches 0.16. The
    /// largest single cue is 0.14, so at least two cue kinds are needed. For example, a ranking
    /// word plus a dollar figure gives 0.14 + 0.08 = 0.22 and passes, while a ranking word alone
    /// gives 0.14 and fails.
    /// </summary>
    private static bool IsQualitativeComparisonEvidence(ContextItem item, string query)
    {
        if (!item.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase)
            || !ShouldPreserveQualitativeComparisonEvidence(query)
            || ContextQueryAnalyzer.LooksLikeQuotedThreadAggregate(item.Text))
        {
            return false;
        }

        return QualitativeComparisonEvidenceScore(item.Text) >= 0.16;
    }

    /// <summary>
    /// Comparison-intent words. How a word is matched against the query is decided by
    /// ContextQueryAnalyzer.ContainsAny.
    /// </summary>
    private static bool ShouldPreserveQualitativeComparisonEvidence(string query)
    {
        return ContextQueryAnalyzer.ContainsAny(
            query,
            "compare",
            "comparison",
            "decide",
            "which",
            "first",
            "priority",
            "prioritize",
            "chase",
            "option",
            "options",
            "offer",
            "offers",
            "deal",
            "deals",
            "choose",
            "choice");
    }

    /// <summary>
    /// Each cue family adds its weight once, however many times it appears, so repeated words do
    /// not inflate the score. All four together sum to 0.44, and the result is bounded by 0.5.
    /// Blank text scores 0.
    /// </summary>
    private static double QualitativeComparisonEvidenceScore(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var score = 0.0;
        if (Regex.IsMatch(text, @"\b(?:first|second|third|backup|fallback|priority|prioritize)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.14;
        }

        if (Regex.IsMatch(text, @"\b(?:worth|risk|low(?:est)? risk|urgent|dependable|better|best|worst|avoid|not exciting)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.12;
        }

        if (Regex.IsMatch(text, @"\b(?:recommend(?:ed|ation)?|chase|compare|prefer(?:red)?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.1;
        }

        // Concrete figures: dollar amounts, percentages, and financing, deadline or total words.
        if (Regex.IsMatch(text, @"\$\d[\d,]*(?:\.\d{2})?|\b\d+(?:\.\d+)?\s*(?:%|percent)\b|\b(?:APR|rate|financ(?:e|ing)|deposit|total|deadline|expires?|through)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.08;
        }

        return Math.Min(0.5, score);
    }

    /// <summary>
    /// Uses integer division at four characters per token, with a floor of 1. For example, 0
    /// characters gives 1, 803 gives 200 and 804 gives 201.
    /// </summary>
    public static int EstimateTokens(int charCount) => Math.Max(1, charCount / 4);

    /// <summary>
    /// Returns a subset of the items in diversified priority order whose total length fits the
    /// budget. Any gate can empty the result. trace, when given, receives one line per stage plus
    /// one line per dropped source detail.
    /// </summary>
    public static List<ContextItem> TrimToBudget(
        IReadOnlyList<ContextItem> items,
        int maxTokens,
        string query,
        DateTimeOffset now,
        bool enforceDiscriminativeTopicGate = true,
        Action<string>? trace = null,
        Func<string, bool>? isSuppressedTerm = null,
        IReadOnlyList<string>? groupTagPrefixes = null,
        ContextTermFrequencies? termFrequencies = null,
        IReadOnlyList<ContextSource>? sources = null,
        string? laneTagPrefix = null)
    {
        // Empty input returns before any query analysis runs.
        if (items.Count == 0) return [];

        // Blank source ids are skipped, and duplicate ids (compared case-insensitively) keep their
        // first source. The map is null when no sources are passed, which turns off both text
        // augmentation and the subject fallback below.
        var sourceById = sources is { Count: > 0 }
            ? sources.Where(static s => !string.IsNullOrWhiteSpace(s.Id))
                .GroupBy(static s => s.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, static g => g.First(), StringComparer.OrdinalIgnoreCase)
            : null;

        // The budget never drops below 200 tokens, even for zero or negative maxTokens, so at
        // least about 800 characters can always be selected.
        var budget = Math.Max(maxTokens, 200);
        // These query-derived sets are built once and captured by the local functions and sort
        // keys below.
        var expandsThreadEvidence = ContextQueryAnalyzer.ShouldExpandThreadEvidence(query);
        var anchors = ContextQueryAnalyzer.ExtractStrictAnchors(query, isSuppressedTerm);
        var initialQuerySpecificTerms = ContextQueryAnalyzer.BuildSpecificEvidenceTerms(query, [], isSuppressedTerm);
        var initialQueryTopicTerms = ContextQueryAnalyzer.BuildQueryTopicTerms(query, isSuppressedTerm);
        var initialEvidenceTerms = ContextQueryAnalyzer.BuildEvidenceTermSet(query);

        // Appends the title and excerpt of every known source to the item text. Unknown ids
        // contribute nothing. Only the quoted-phrase, strict-anchor and evidence-overlap checks
        // use this augmented text; the anchor-term and discriminative counts read item.Text
        // directly.
        string AugmentedItemText(ContextItem item)
        {
            if (sourceById is null || item.SourceIds.Count == 0)
            {
                return item.Text;
            }

            var titles = string.Join(" ", item.SourceIds.Select(id =>
                sourceById.TryGetValue(id, out var src) ? src.Title + " " + src.Excerpt : string.Empty)
                .Where(static s => !string.IsNullOrWhiteSpace(s)));
            return string.IsNullOrWhiteSpace(titles) ? item.Text : item.Text + " " + titles;
        }

        // Prefers a subject parsed from the item text. Otherwise it uses the first referenced
        // source that has a non-blank title, and returns null if there is none.
        string? SubjectFromItem(ContextItem item)
        {
            var subject = ContextQueryAnalyzer.ExtractSubjectFromItemText(item.Text);
            if (!string.IsNullOrWhiteSpace(subject) || sourceById is null || item.SourceIds.Count == 0)
            {
                return subject;
            }

            foreach (var id in item.SourceIds)
            {
                if (sourceById.TryGetValue(id, out var src) && !string.IsNullOrWhiteSpace(src.Title))
                {
                    return src.Title;
                }
            }

            return null;
        }

        // Matches quoted phrases against the subject only, which is a stronger signal than a match
        // anywhere in the augmented text. It is the first sort key below.
        bool MatchesQuotedPhrase(ContextItem item, IReadOnlyList<string> quotedPhrases)
        {
            if (quotedPhrases.Count == 0) return false;

            var subject = SubjectFromItem(item);
            if (string.IsNullOrWhiteSpace(subject)) return false;
            return ContextQueryAnalyzer.MatchesAnyQuotedPhrase(subject, quotedPhrases);
        }

        bool HasAnchorMatch(ContextItem item)
        {
            return ContextQueryAnalyzer.MatchesAnyQuotedPhrase(AugmentedItemText(item), anchors.QuotedPhrases);
        }

        // The thread-sibling and conversation-sibling tags let neighbours of a matching message
        // survive the quoted-only filter even without the phrase.
        bool HasQuotedOrSiblingEvidence(ContextItem item)
        {
            if (ContextQueryAnalyzer.MatchesAnyQuotedPhrase(AugmentedItemText(item), anchors.QuotedPhrases))
            {
                return true;
            }

            return item.Tags.Any(t =>
                t.Equals("thread-sibling", StringComparison.OrdinalIgnoreCase)
                || t.Equals("conversation-sibling", StringComparison.OrdinalIgnoreCase));
        }

        bool HasStrictAnchor(ContextItem item)
        {
            var text = AugmentedItemText(item);
            return ContextQueryAnalyzer.MatchesStrictAnchor(text, anchors, isSuppressedTerm)
                || ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(text, anchors.DistinctivePhrases);
        }

        // Quoted phrases take precedence over strict named anchors. If no item contains any quoted
        // phrase, the whole result is empty. Items are removed only when the anchors are
        // quoted-only; otherwise quoted matches simply sort first later.
        if (enforceDiscriminativeTopicGate && anchors.QuotedPhrases.Count > 0)
        {
            if (!items.Any(HasAnchorMatch))
            {
                trace?.Invoke($"trim quoted-phrase gate: {items.Count} -> 0 (no item matched required quoted phrase)");
                return [];
            }

            if (anchors.HasQuotedOnlyAnchors)
            {
                items = items.Where(HasQuotedOrSiblingEvidence).ToArray();
                trace?.Invoke($"trim quoted-phrase gate: kept {items.Count} item(s) matching exact quoted phrase");
                if (items.Count == 0) return [];
            }
        }
        else if (enforceDiscriminativeTopicGate && anchors.HasStrictNamedAnchors)
        {
            if (!items.Any(HasStrictAnchor))
            {
                trace?.Invoke($"trim strict-anchor gate: {items.Count} -> 0 (no item matched required query anchors)");
                return [];
            }
        }

        // Build discriminative query terms once from query-topic terms +
        // corpus-wide DF. Used by the gate and by source-detail retention.
        var discriminativeQueryTerms = ContextQueryAnalyzer.BuildDiscriminativeQueryTerms(items, initialQueryTopicTerms);

        // A thread-expanding query needs at least two discriminative terms before the overlap gate
        // turns on; other queries need one. With the gate off, only IsDiscriminativeOverlapItem
        // filters.
        var gateOn = enforceDiscriminativeTopicGate && discriminativeQueryTerms.Count >= (expandsThreadEvidence ? 2 : 1);
        // For a 3+ discriminative-term query, a strong-but-narrow item might
        // match only 1 of N terms (e.g. a per-vehicle price quote matches
        // "priced" but not the aggregated analytics events for "comparing" /
        // "priced" / "per-vehicle"). When the corpus has at least one item
        // matching the full topic set at the default threshold, the gate
        // continues to require ≥ 2 — this preserves the noise-suppression
        // behavior. When no item clears the 2-of-N bar, the gate lowers to one
        // requirement so those narrow-but-relevant items can survive into
        // smaller budgets.
        var minimumDiscriminativeOverlap = discriminativeQueryTerms.Count >= 3
                                           && items.Any(i => ContextQueryAnalyzer.CountSpecificTermOverlap(i.Text, discriminativeQueryTerms) >= 2)
            ? 2
            : 1;

        // Combines discriminative terms, proper-noun phrases of at least 4 characters and code
        // identifiers, without duplicates and ignoring case. The gate's overlap count and the idf
        // score in the sort both read this set.
        var anchorTerms = new HashSet<string>(
            discriminativeQueryTerms.Concat(anchors.ProperNounPhrases.Where(static p => p.Length >= 4)).Concat(anchors.CodeIdentifiers),
            StringComparer.OrdinalIgnoreCase);

        var hasCorpusIdf = termFrequencies?.HasCorpus == true;
        // Corpus-wide idf for topic terms (for example "summer" appearing in
        // nearly every conversation contributes little; "civic-si" contributes
        // a lot). Normalized so the average topic-term idf is ~1.0 — keeps the
        // proper-noun bonuses comparable to the DF-only overlap path on tiny
        // corpora while making a common term worth far less than a rare one.
        var averageTopicIdf = hasCorpusIdf && initialQueryTopicTerms.Count > 0
            ? initialQueryTopicTerms.Average(termFrequencies!.InverseDocumentFrequency)
            : 1.0;
        // If every topic term has idf 0, the average would be 0. Resetting it to 1.0 keeps the
        // division in the sort score from dividing by zero or flipping sign.
        if (averageTopicIdf <= 0)
        {
            averageTopicIdf = 1.0;
        }

        // Only message-evidence items on queries with three or more topic terms and no strict
        // named anchors are tested; every other case passes. A distinctive phrase, or at least two
        // evidence-term hits in the augmented text, passes before any coverage check.
        bool IsDiscriminativeOverlapItem(ContextItem item)
        {
            if (!enforceDiscriminativeTopicGate || anchors.HasStrictNamedAnchors || initialQueryTopicTerms.Count < 3)
            {
                return true;
            }

            if (!item.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(item.Text, anchors.DistinctivePhrases))
            {
                return true;
            }

            if (initialEvidenceTerms.Count > 0 && ContextQueryAnalyzer.CountEvidenceTermOverlap(AugmentedItemText(item), initialEvidenceTerms) >= 2)
            {
                return true;
            }

            if (hasCorpusIdf)
            {
                // Discriminative topic coverage: how much of the distinctive
                // (idf-significant) query topic the item covers. A single common
                // event word matching the query is not enough (a generic
                // "summary" evidence record carries "summary" but not
                // "conversion" / "analytics"). One matched term passes only on
                // strong idf coverage.
                var coverage = ContextQueryAnalyzer.ComputeIdfCoverage(item.Text, initialQueryTopicTerms, termFrequencies!);
                // Here && binds tighter than ||. Two or more matched terms need coverage of at
                // least 0.48, while a single matched term needs at least 0.6, so one common word
                // seldom carries an item.
                return coverage.MatchedCount >= 2 && coverage.CoverageRatio >= 0.48d
                    || coverage.MatchedCount == 1 && coverage.CoverageRatio >= 0.6d;
            }

            // No corpus statistics available: require plain topic coverage
            // on long topic queries.
            if (initialQueryTopicTerms.Count >= 5)
            {
                var coverage = ContextQueryAnalyzer.ComputeIdfCoverage(item.Text, initialQueryTopicTerms, null);
                if (coverage.CoverageRatio < 0.5d)
                {
                    return false;
                }
            }
            return true;
        }

        // Counts the text and the subject separately, each capped at 3, so the result ranges from
        // 0 to 6. A term found in both places counts twice.
        int CountAnchorTermOverlap(ContextItem item)
        {
            var subject = SubjectFromItem(item);
            return CountTermOrCompoundOverlap(item.Text, anchorTerms)
                + (!string.IsNullOrWhiteSpace(subject) ? CountTermOrCompoundOverlap(subject, anchorTerms) : 0);
        }

        // With the gate on, an item needs a quoted phrase in its augmented text or enough
        // anchor-term overlap, and it must also pass IsDiscriminativeOverlapItem. The
        // thread-expansion stage later draws source details from this array.
        var gateInput = gateOn
            ? items.Where(item =>
                (ContextQueryAnalyzer.MatchesAnyQuotedPhrase(AugmentedItemText(item), anchors.QuotedPhrases)
                 || CountAnchorTermOverlap(item) >= minimumDiscriminativeOverlap)
                && IsDiscriminativeOverlapItem(item)).ToArray()
            : items.Where(IsDiscriminativeOverlapItem).ToArray();

        trace?.Invoke($"trim gate: {items.Count} -> {gateInput.Length} (min overlap {minimumDiscriminativeOverlap}, terms {discriminativeQueryTerms.Count}, corpusIdf={hasCorpusIdf})");

        // Boolean keys sort true first. The composite score breaks ties within each quoted-match
        // tier, then fit, relevance, confidence, actionability and recency follow, and an ordinal
        // id comparison makes the order deterministic. Items with no ObservedAt sort after dated
        // ones under descending order.
        var ordered = gateInput.OrderByDescending(i => MatchesQuotedPhrase(i, anchors.QuotedPhrases))
            .ThenByDescending(i => ContextQueryAnalyzer.MatchesAnyQuotedPhrase(AugmentedItemText(i), anchors.QuotedPhrases))
            .ThenByDescending(i =>
            {
                // For example, a quoted phrase in the subject (12), a strict anchor in the text
                // (4) and one in the subject (3) give 19 before the distinctive-phrase and term
                // contributions are added.
                var score = 0.0;
                var subject = SubjectFromItem(i);
                if (MatchesQuotedPhrase(i, anchors.QuotedPhrases))
                    score += 12.0;
                else if (ContextQueryAnalyzer.MatchesAnyQuotedPhrase(AugmentedItemText(i), anchors.QuotedPhrases))
                    score += 8.0;
                if (ContextQueryAnalyzer.MatchesStrictAnchor(AugmentedItemText(i), anchors, isSuppressedTerm))
                {
                    score += 4.0;
                    if (!string.IsNullOrWhiteSpace(subject) && ContextQueryAnalyzer.MatchesStrictAnchor(subject, anchors, isSuppressedTerm))
                        score += 3.0;
                }

                if (ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(i.Text, anchors.DistinctivePhrases))
                    score += 2.5;
                if (hasCorpusIdf && initialQueryTopicTerms.Count > 0)
                {
                    // Idf-weighted term matching against the item text and its
                    // subject, so rare anchor terms outweigh common ones.
                    foreach (var term in anchorTerms)
                    {
                        // Each anchor term adds idf divided by the average topic idf, once for the
                        // text and once for the subject. For example, idf 2.0 against an average
                        // of 1.0 adds 2.0 per place matched, while idf 0.5 adds 0.5.
                        var contribution = termFrequencies!.InverseDocumentFrequency(term) / averageTopicIdf;
                        if (MatchesTermOrCompoundIdentifier(i.Text, term))
                        {
                            score += contribution;
                        }

                        if (!string.IsNullOrWhiteSpace(subject) && MatchesTermOrCompoundIdentifier(subject, term))
                        {
                            score += contribution;
                        }
                    }
                }
                else
                {
                    // Without corpus idf, the raw anchor overlap (0 to 6) is added instead.
                    score += CountAnchorTermOverlap(i);
                }

                return score;
            })
            .ThenByDescending(i => ContextItemQueryFitScore(i, initialQuerySpecificTerms, initialQueryTopicTerms, initialEvidenceTerms))
            .ThenByDescending(i => i.Relevance)
            .ThenByDescending(i => i.Confidence)
            .ThenByDescending(i => i.IsActionable)
            .ThenByDescending(i => i.ObservedAt)
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .ToArray();

        // For thread-expanding queries the order is rebuilt so that a few qualitative, comparison
        // and source-detail items lead, ahead of the sorted remainder.
        if (expandsThreadEvidence)
        {
            var querySpecificTerms = ContextQueryAnalyzer.BuildSpecificEvidenceTerms(query, [], isSuppressedTerm);
            var queryTopicTerms = ContextQueryAnalyzer.BuildQueryTopicTerms(query, isSuppressedTerm);
            // Message evidence without the source-detail tag, narrowed to items that overlap the
            // query's topic or specific terms when any do. If none do, all of it is kept.
            var messageEvidence = ordered
                .Where(static i => i.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase)
                                   && !i.Tags.Any(tag => tag.Equals("source-detail", StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (queryTopicTerms.Count > 0)
            {
                var focused = messageEvidence.Where(i =>
                        ContextQueryAnalyzer.CountSpecificTermOverlap(i.Text, queryTopicTerms) > 0
                        || ContextQueryAnalyzer.CountSpecificTermOverlap(i.Text, querySpecificTerms) > 0)
                    .ToArray();
                if (focused.Length > 0)
                {
                    messageEvidence = focused;
                }
            }
            // Supporting terms come from at most the first eight of these items in their current
            // order.
            var supportingSpecificTerms = ContextQueryAnalyzer.BuildSupportingSpecificEvidenceTerms(
                messageEvidence.Take(8).Select(static i => i.Text),
                isSuppressedTerm);
            var evidenceTerms = ContextQueryAnalyzer.BuildEvidenceTermSet(query);
            // This month range, inferred relative to now, gives details observed inside it a bonus
            // in SourceDetailRetentionScore. It is null when the query names no month.
            var dateRange = ContextQueryAnalyzer.TryInferMonthRange(query, now);
            // A detail is kept if it scores at least 0.28 or shares at least two subject terms
            // with the discriminative set. Kept details are ranked mainly by term and subject
            // overlap, and at most 24 survive.
            var retainedDetails = gateInput
                .Where(IsSourceDetailContextItem)
                .Select(i => (
                    Item: i,
                    Overlap: ContextQueryAnalyzer.CountSpecificTermOverlap(i.Text, discriminativeQueryTerms),
                    DetailScore: SourceDetailRetentionScore(
                        i,
                        querySpecificTerms,
                        queryTopicTerms,
                        supportingSpecificTerms,
                        evidenceTerms,
                        dateRange)))
                .Where(i => i.DetailScore >= 0.28
                            || ContextQueryAnalyzer.SubjectTermOverlap(i.Item.Text, discriminativeQueryTerms) >= 2)
                .OrderByDescending(i => i.Overlap
                                        + ContextQueryAnalyzer.SubjectTermOverlap(i.Item.Text, discriminativeQueryTerms)
                                        + ContextQueryAnalyzer.SubjectTermOverlap(i.Item.Text, queryTopicTerms))
                .ThenByDescending(i => i.DetailScore)
                .ThenByDescending(i => i.Item.Relevance)
                .ThenByDescending(i => i.Item.ObservedAt)
                .ThenBy(i => i.Item.Id, StringComparer.Ordinal)
                .Select(static i => i.Item)
                .Take(24)
                .ToArray();
            // Ids are compared case-insensitively. Non-detail items are never removed here, only
            // details that were not retained.
            var retainedDetailIds = retainedDetails.Select(static i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var droppedDetails = ordered
                .Where(i => IsSourceDetailContextItem(i) && !retainedDetailIds.Contains(i.Id));
            var detailFiltered = ordered
                .Where(i => !IsSourceDetailContextItem(i) || retainedDetailIds.Contains(i.Id))
                .ToArray();
            // droppedDetails is lazy and is enumerated only when tracing.
            if (trace != null)
            {
                trace($"trim detail retention: {ordered.Length} -> {detailFiltered.Length} (detail kept {retainedDetails.Length})");
                foreach (var dropped in droppedDetails)
                {
                    trace("trim detail dropped " + dropped.Id);
                }
            }

            // Takes the two non-detail items of any kind with the most discriminative-term
            // overlap, with ties broken by ordinal id.
            var messageEvidenceSlots = detailFiltered
                .Where(static i => !IsSourceDetailContextItem(i))
                .OrderByDescending(i => ContextQueryAnalyzer.CountSpecificTermOverlap(i.Text, discriminativeQueryTerms))
                .ThenBy(i => i.Id, StringComparer.Ordinal)
                .Take(2)
                .ToArray();
            // Takes the first three message-evidence items in the current order, whether detail or
            // not, skipping quoted thread aggregates.
            var qualitativeEvidence = detailFiltered
                .Where(static i => i.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase)
                                   && !ContextQueryAnalyzer.LooksLikeQuotedThreadAggregate(i.Text))
                .Take(3)
                .ToArray();
            var comparisonEvidence = detailFiltered
                .Where(i => IsQualitativeComparisonEvidence(i, query))
                .OrderByDescending(static i => QualitativeComparisonEvidenceScore(i.Text))
                .ThenByDescending(static i => i.Relevance)
                .ThenByDescending(static i => i.ObservedAt)
                .ThenBy(static i => i.Id, StringComparer.Ordinal)
                .Take(4)
                .ToArray();
            // The concatenation order sets priority. DistinctBy keeps each id's first occurrence,
            // so an item found in several blocks stays at its earliest position and appears once.
            ordered = qualitativeEvidence
                .Concat(comparisonEvidence)
                .Concat(retainedDetails)
                .Concat(messageEvidenceSlots)
                .Concat(detailFiltered)
                .DistinctBy(static i => i.Id)
                .ToArray();
        }

        // Interleaves groups before lanes, so lane interleaving works on an order in which each
        // group's first item has already been moved up.
        var diversified = DiversifyGroups(ordered, groupTagPrefixes ?? DefaultGroupTagPrefixes);
        // Lane interleaving runs only when a lane prefix is given, and it uses the default
        // relevance floor of 0.35.
        if (!string.IsNullOrWhiteSpace(laneTagPrefix))
        {
            diversified = DiversifyLanes(diversified, laneTagPrefix!, DefaultLaneDiversificationMinRelevance);
            trace?.Invoke($"trim lane diversification ({laneTagPrefix}): {diversified.Length} item(s)");
        }

        // Packing is greedy on cumulative characters. An item that would overflow is skipped, but
        // later shorter items are still tried. For example, with a budget of 200 and 700
        // characters used, a 200-character item (900 / 4 = 225) is skipped, and a following
        // 80-character item (780 / 4 = 195) is kept.
        var selected = new List<ContextItem>();
        var used = 0;
        foreach (var item in diversified)
        {
            var estimated = used + item.Text.Length;
            if (EstimateTokens(estimated) > budget)
            {
                continue;
            }

            selected.Add(item);
            used = estimated;
        }

        return selected;
    }

    /// <summary>
    /// Admits items in order while the count of distinct admitted source ids stays within
    /// maxSources. Items that bring no new ids, including items with no sources, always pass. For
    /// example, with a cap of 3: {s1,s2} is admitted, {s2,s3} brings the total to 3, {s4} would
    /// make 4 and is dropped, and {s1} passes. ToList runs the stateful filter exactly once.
    /// </summary>
    public static List<ContextItem> EnforceSourceCap(IReadOnlyList<ContextItem> items, int maxSources)
    {
        var admittedSources = new HashSet<string>(StringComparer.Ordinal);
        return items.Where(item =>
        {
            var newSources = item.SourceIds.Where(id => !admittedSources.Contains(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (admittedSources.Count + newSources.Length > maxSources)
            {
                return false;
            }
            admittedSources.UnionWith(newSources);
            return true;
        }).ToList();
    }

    /// <summary>
    /// Uses only the thread prefix, so group: tags are ignored.
    /// </summary>
    public static ContextItem[] DiversifyThreads(IReadOnlyList<ContextItem> ordered)
        => DiversifyGroups(ordered, [ThreadTagPrefix]);

    /// <summary>
    /// Round-robin interleaving that keeps each group's internal order. Each item's round is the
    /// number of earlier items in its group. For example, groups A,A,B,A,C get rounds 0,1,0,2,0 and
    /// come out as A1,B,C,A2,A3. Ungrouped items stay in round 0 at their original position.
    /// </summary>
    public static ContextItem[] DiversifyGroups(
        IReadOnlyList<ContextItem> ordered,
        IReadOnlyList<string>? tagPrefixes = null)
    {
        if (ordered.Count == 0) return [];

        var prefixes = tagPrefixes is { Count: > 0 }
            ? tagPrefixes
            : DefaultGroupTagPrefixes;

        // The key is the whole tag, so thread:1 and thread:2 are different groups.
        static bool TryGetGroupKey(ContextItem item, IReadOnlyList<string> candidates, out string? key)
        {
            foreach (var tag in item.Tags)
            {
                foreach (var prefix in candidates)
                {
                    if (tag.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        key = tag;
                        return true;
                    }
                }
            }

            key = null;
            return false;
        }

        // Stable secondary = original position; round = 0-based occurrence within group.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        // The ToArray before sorting runs the Select, which updates seen, once per item in input
        // order, so every round is counted before any reordering.
        return ordered
            .Select((item, position) =>
            {
                var round = TryGetGroupKey(item, prefixes, out var key) && key is not null
                    ? seen.GetValueOrDefault(key)
                    : 0;
                if (key is not null)
                {
                    seen[key] = round + 1;
                }
                return (item, round, position);
            })
            .ToArray()
            .OrderBy(static entry => entry.round)
            .ThenBy(static entry => entry.position)
            .Select(static entry => entry.item)
            .ToArray();
    }

    /// <summary>
    /// Minimum relevance an item needs to take part in lane round-robin promotion.
    /// </summary>
    public const double DefaultLaneDiversificationMinRelevance = 0.35;

    /// <summary>
    /// Cross-lane diversification: when multiple lane tags compete, round-robin
    /// the promoted items (relevance at or above the floor) across distinct lanes
    /// so the top of the list holds one item per lane instead of several
    /// same-lane items. In-lane order follows the input order; below-floor items
    /// follow at the end in their original order.
    /// </summary>
    public static ContextItem[] DiversifyLanes(
        IReadOnlyList<ContextItem> ordered,
        string laneTagPrefix,
        double minPromotionRelevance = DefaultLaneDiversificationMinRelevance)
    {
        // One item, or a blank prefix, returns an unchanged copy.
        if (ordered.Count <= 1 || string.IsNullOrWhiteSpace(laneTagPrefix))
        {
            return ordered.ToArray();
        }

        // An item's lane is its first tag that starts with the prefix and is longer than it, so a
        // bare prefix tag is ignored. Items without a lane get the empty string, which later forms
        // its own bucket.
        var lanes = new HashSet<string>(StringComparer.Ordinal);
        var lanePerItem = new string[ordered.Count];
        for (var i = 0; i < ordered.Count; i++)
        {
            var lane = string.Empty;
            foreach (var tag in ordered[i].Tags)
            {
                if (tag.Length > laneTagPrefix.Length && tag.StartsWith(laneTagPrefix, StringComparison.Ordinal))
                {
                    lane = tag;
                    lanes.Add(tag);
                    break;
                }
            }

            lanePerItem[i] = lane;
        }

        // Fewer than two distinct real lanes means there is nothing to interleave.
        if (lanes.Count < 2)
        {
            return ordered.ToArray();
        }

        // Partition promoted items (relevance >= floor) into per-lane queues
        // preserving input list order; below-floor items go last.
        var lanesWithPromoted = new List<string>();
        var bucketsByLane = new Dictionary<string, List<ContextItem>>(StringComparer.Ordinal);
        var skipped = new List<ContextItem>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var item = ordered[i];
            if (item.Relevance < minPromotionRelevance)
            {
                skipped.Add(item);
                continue;
            }

            var lane = lanePerItem[i];
            if (!bucketsByLane.TryGetValue(lane, out var bucket))
            {
                bucket = [];
                bucketsByLane[lane] = bucket;
                lanesWithPromoted.Add(lane);
            }

            bucket.Add(item);
        }

        // Requires at least two buckets holding promoted items, and the empty-lane bucket counts
        // as one.
        if (lanesWithPromoted.Count < 2)
        {
            return ordered.ToArray();
        }

        // Buckets are visited in the order their lane first appeared among promoted items. For
        // example, promoted lanes X,X,Y,X,Z come out as X1,Y1,Z1,X2,X3, followed by all
        // below-floor items.
        var diversified = new List<ContextItem>(ordered.Count);
        var longestBucket = 0;
        foreach (var lane in lanesWithPromoted)
        {
            var count = bucketsByLane[lane].Count;
            if (count > longestBucket)
            {
                longestBucket = count;
            }
        }

        for (var round = 0; round < longestBucket; round++)
        {
            foreach (var lane in lanesWithPromoted)
            {
                var bucket = bucketsByLane[lane];
                if (round < bucket.Count)
                {
                    diversified.Add(bucket[round]);
                }
            }
        }

        diversified.AddRange(skipped);
        return diversified.ToArray();
    }

    /// <summary>
    /// Each overlap kind saturates at three matches, and source and confirmation bonuses are added.
    /// For example, two specific terms (0.36), one topic term (0.24), no evidence terms and at
    /// least one source (0.06) give 0.66. The maximum is 1.90.
    /// </summary>
    private static double ContextItemQueryFitScore(
        ContextItem item,
        IReadOnlySet<string> querySpecificTerms,
        IReadOnlySet<string> queryTopicTerms,
        IReadOnlySet<string> evidenceTerms)
    {
        if (querySpecificTerms.Count == 0 && queryTopicTerms.Count == 0 && evidenceTerms.Count == 0)
        {
            return 0;
        }

        var score = 0.0;
        score += Math.Min(0.54, ContextQueryAnalyzer.CountSpecificTermOverlap(item.Text, querySpecificTerms) * 0.18);
        score += Math.Min(0.72, ContextQueryAnalyzer.CountSpecificTermOverlap(item.Text, queryTopicTerms) * 0.24);
        score += Math.Min(0.54, ContextQueryAnalyzer.CountEvidenceTermOverlap(item.Text, evidenceTerms) * 0.18);
        if (item.SourceIds.Count > 0)
        {
            score += 0.06;
        }

        if (item.IsUserConfirmed)
        {
            score += 0.04;
        }

        return score;
    }

    /// <summary>
    /// Only message-evidence can be a source detail: either its text carries dense evidence signals
    /// or it has the source-detail tag.
    /// </summary>
    private static bool IsSourceDetailContextItem(ContextItem item)
    {
        if (!item.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (ContextQueryAnalyzer.ContainsEvidenceDenseSignals(item.Text))
        {
            return true;
        }

        return item.Tags.Any(static tag => tag.Equals("source-detail", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A chain of early zero returns comes first. When the query has topic terms that the item
    /// misses entirely and no month matches, the item needs an expansion tag, supporting-term
    /// overlap of at least 2, evidence overlap of at least 2 and a signal score of at least 0.18.
    /// The score then adds capped overlaps, signals and tag bonuses.
    /// </summary>
    private static double SourceDetailRetentionScore(
        ContextItem item,
        IReadOnlySet<string> querySpecificTerms,
        IReadOnlySet<string> queryTopicTerms,
        IReadOnlySet<string> supportingSpecificTerms,
        IReadOnlySet<string> evidenceTerms,
        (DateTime Start, DateTime End)? dateRange)
    {
        var overlap = ContextQueryAnalyzer.CountSpecificTermOverlap(item.Text, querySpecificTerms);
        var topicOverlap = ContextQueryAnalyzer.CountSpecificTermOverlap(item.Text, queryTopicTerms);
        var supportingSpecificTermOverlap = ContextQueryAnalyzer.CountSpecificTermOverlap(item.Text, supportingSpecificTerms);
        var evidenceOverlap = ContextQueryAnalyzer.CountEvidenceTermOverlap(item.Text, evidenceTerms);
        var evidenceSignalScore = ComputeEvidenceDetailSignalScore(item.Text);
        // ObservedAt is converted to UTC and tested against the half-open range [Start, End).
        var monthMatched = dateRange.HasValue
            && item.ObservedAt.HasValue
            && item.ObservedAt.Value.UtcDateTime >= dateRange.Value.Start
            && item.ObservedAt.Value.UtcDateTime < dateRange.Value.End;
        var expandedDetail = HasSourceDetailExpansionTag(item);
        if (queryTopicTerms.Count > 0 && topicOverlap == 0 && overlap == 0 && !monthMatched && !expandedDetail)
        {
            return 0;
        }

        if (queryTopicTerms.Count > 0 && topicOverlap == 0 && overlap == 0 && supportingSpecificTermOverlap == 0 && !monthMatched)
        {
            return 0;
        }

        if (queryTopicTerms.Count > 0 && topicOverlap == 0 && overlap == 0 && !monthMatched)
        {
            var qualitativeTopicSupport = supportingSpecificTermOverlap >= 2
                                          && evidenceOverlap >= 2
                                          && evidenceSignalScore >= 0.18;
            if (!qualitativeTopicSupport)
            {
                return 0;
            }
        }

        if (queryTopicTerms.Count > 0 && topicOverlap == 0 && overlap == 0 && evidenceOverlap < 2 && !monthMatched)
        {
            return 0;
        }

        if (monthMatched && queryTopicTerms.Count > 0 && topicOverlap == 0 && overlap == 0
            && supportingSpecificTermOverlap == 0 && evidenceOverlap < 2)
        {
            return 0;
        }

        // This check also applies when the query has no topic terms: an item needs a specific or
        // supporting term, two evidence terms, or a month match.
        if (overlap == 0 && supportingSpecificTermOverlap == 0 && evidenceOverlap < 2 && !monthMatched)
        {
            return 0;
        }

        // For example, one specific term (0.22), one topic term (0.18) and two evidence terms
        // (0.36) give 0.76 before signals. Three evidence terms would give 0.54, but that part is
        // capped at 0.40.
        var score = Math.Min(0.44, overlap * 0.22) +
                    Math.Min(0.36, topicOverlap * 0.18) +
                    Math.Min(0.30, supportingSpecificTermOverlap * 0.15) +
                    Math.Min(0.40, evidenceOverlap * 0.18);
        score += evidenceSignalScore;
        // Items matched only by evidence terms and signals are damped. For example, with no topic
        // terms, 0.36 + 0.20 = 0.56 becomes 0.252, which is below the 0.28 retention bar unless
        // tag bonuses lift it.
        if (overlap == 0 && topicOverlap == 0 && supportingSpecificTermOverlap == 0 && !monthMatched)
        {
            score *= 0.45;
        }

        if (monthMatched)
        {
            score += 0.15;
        }

        if (item.Tags.Any(t => t.Equals("lexical-supplement", StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.04;
        }

        if (item.Tags.Any(t => t.Equals("keyword-supplement", StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.03;
        }

        if (item.Tags.Any(t => t.Equals("subject-supplement", StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.10;
        }

        if (item.Tags.Any(t => t.Equals("thread-sibling", StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.02;
        }

        if (item.Tags.Any(t => t.Equals("conversation-sibling", StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.08;
        }

        if (Regex.IsMatch(item.Text, @"\$\d[\d,]*(?:\.\d{2})?", RegexOptions.CultureInvariant))
        {
            score += 0.04;
        }

        // Rewards code-like identifiers with an uppercase prefix or a hyphenated numeric form.
        if (Regex.IsMatch(item.Text, @"\b[A-Z]{2,}[A-Z0-9]*-\d{2,}\b|\b\d{3,6}(?:-[A-Z0-9]{2,})+\b", RegexOptions.CultureInvariant))
        {
            score += 0.04;
        }

        score += item.Relevance * 0.05;
        // Applied last, so it also scales the tag and relevance bonuses.
        if (ContextQueryAnalyzer.LooksLikeQuotedThreadAggregate(item.Text))
        {
            score *= 0.55;
        }

        return score;
    }

    /// <summary>
    /// These are the same five expansion tags that add bonuses in SourceDetailRetentionScore. Any
    /// one of them lets an item past the first zero check there.
    /// </summary>
    private static bool HasSourceDetailExpansionTag(ContextItem item)
    {
        return item.Tags.Any(static tag =>
            tag.Equals("lexical-supplement", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("keyword-supplement", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("subject-supplement", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("thread-sibling", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("conversation-sibling", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds one fixed weight per cue family present. The families sum to 0.53 but the result is
    /// capped at 0.34. For example, "$1,200 due by March 5" scores 0.08 + 0.06 + 0.04 = 0.18,
    /// exactly the qualitative bar in SourceDetailRetentionScore.
    /// </summary>
    private static double ComputeEvidenceDetailSignalScore(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var score = 0.0;
        if (Regex.IsMatch(text, @"\$\d[\d,]*(?:\.\d{2})?", RegexOptions.CultureInvariant))
        {
            score += 0.08;
        }

        if (Regex.IsMatch(text, @"\b\d+(?:\.\d+)?\s*(?:%|percent)\b|\bAPR\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.10;
        }

        if (Regex.IsMatch(text, @"\b(?:rate|financ(?:e|ing)|promo|term|months?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.05;
        }

        // Common words such as by, before and through make this cue fire on many ordinary
        // sentences.
        if (Regex.IsMatch(text, @"\b(?:expires?|ends?|good through|through|deadline|due|before|by)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.06;
        }

        if (Regex.IsMatch(text, @"\b(?:out-the-door|OTD|total|invoice|receipt|deposit|refund|payoff|trade|allowance|buyer'?s? order|charge|charged|paid)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.08;
        }

        // Advice language (priority, chase, first solid option) counts as
        // evidence alongside concrete dollars / rates / dates.
        if (Regex.IsMatch(
                text,
                @"\b(?:first|second|third|backup|fallback|worth|risk|urgent|recommend(?:ed|ation)?|chase|compare|dependable|better|best|worst|prefer(?:red)?|priority|prioritize|avoid)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.12;
        }

        if (Regex.IsMatch(
                text,
                @"\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\s+\d{1,2}\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            score += 0.04;
        }

        return Math.Min(0.34, score);
    }

    /// <summary>
    /// Stops counting at three matches, so callers see at most 3 per text.
    /// </summary>
    private static int CountTermOrCompoundOverlap(string text, IReadOnlySet<string> terms)
    {
        if (terms.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var overlap = 0;
        foreach (var term in terms)
        {
            if (MatchesTermOrCompoundIdentifier(text, term))
            {
                overlap++;
                if (overlap >= 3)
                {
                    break;
                }
            }
        }

        return overlap;
    }

    /// <summary>
    /// Tries the whole term first. Otherwise, a term of at least 6 characters with no whitespace
    /// that splits into two or more parts matches when any two of its parts appear. For example,
    /// priceQuoteId splits into price and Quote (Id is too short), and both must match.
    /// </summary>
    private static bool MatchesTermOrCompoundIdentifier(string text, string term)
    {
        if (ContextQueryAnalyzer.SpecificTermMatches(text, term))
        {
            return true;
        }

        if (term.Length < 6 || term.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var parts = SplitCompoundIdentifierParts(term);
        if (parts.Count < 2)
        {
            return false;
        }

        var matched = 0;
        foreach (var part in parts)
        {
            if (!ContextQueryAnalyzer.SpecificTermMatches(text, part))
            {
                continue;
            }

            matched++;
            if (matched >= 2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits at the separators - . / _ and at camel-case boundaries, so HTTPServer gives HTTP and
    /// Server. Parts shorter than 3 characters, parts without letters, and case-insensitive
    /// duplicates are dropped. Fewer than two parts returns an empty list, so civic-si gives
    /// nothing.
    /// </summary>
    private static List<string> SplitCompoundIdentifierParts(string term)
    {
        void AddPart(string raw, List<string> dst)
        {
            var trimmed = raw.Trim('_', '.', '-', '/');
            if (trimmed.Length < 3
                || !trimmed.Any(char.IsLetter)
                || dst.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            dst.Add(trimmed);
        }

        var parts = new List<string>();
        var start = 0;
        for (var i = 1; i < term.Length; i++)
        {
            var prev = term[i - 1];
            var cur = term[i];
            var next = i + 1 < term.Length ? term[i + 1] : '\0';
            var isSeparator = cur is '-' or '.' or '/' or '_';
            // A boundary falls where an uppercase letter follows a lowercase one, or where it ends
            // an acronym that is followed by a lowercase letter.
            var isCamelBoundary = !isSeparator
                && char.IsUpper(cur)
                && (char.IsLower(prev)
                    || (char.IsUpper(prev) && next != '\0' && char.IsLower(next)));
            if (!isSeparator && !isCamelBoundary)
            {
                continue;
            }

            if (i > start)
            {
                AddPart(term[start..i], parts);
            }

            // After a separator the next part starts past it; at a camel boundary the uppercase
            // letter begins the next part.
            start = isSeparator ? i + 1 : i;
        }

        if (start < term.Length)
        {
            AddPart(term[start..], parts);
        }

        return parts.Count >= 2 ? parts : [];
    }
}

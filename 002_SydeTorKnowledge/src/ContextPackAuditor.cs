/*
 * Audits an assembled context pack against the request that produced it and returns a rounded
 * score, a pass flag, a repair recommendation, diagnostic signals and a list of issues. Audit
 * first runs structural checks on ids and provenance. It then strips the query and derives query
 * terms, topic terms and anchors from it. Next it runs grounding passes in a fixed order: source
 * grounding, intent coverage, anchor and off-topic grounding, thread aggregates, and finally the
 * token budget. Every pass appends to one shared issue list, and the budget pass reads the issues
 * already present, so it must stay last. The score is computed from issue severities alone.
 */
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Deterministic, provider-independent query-grounding audit for an assembled context pack.
/// This is intentionally not a benchmark answer oracle: it can use query hints and domain
/// vocabulary, but it has no access to expected answers, expected citations, or scorer docs.
/// </summary>
public sealed class ContextPackAuditor(IContextTermSuppressionPolicy? termSuppressionPolicy = null)
    : IContextPackAuditService
{
    /// <summary>
    /// Tokens must start with a letter or digit and be at least three characters long, so
    /// CountQueryOverlap and ContainsAny can never match a one- or two-character word.
    /// </summary>
    private static readonly Regex WordRegex = new(
        @"\b[a-z0-9][a-z0-9.'-]{2,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches dollar amounts with optional thousands commas and optional two-digit cents, such as
    /// "$1,250.00" or "$ 40". Amounts written without a dollar sign are not seen.
    /// </summary>
    private static readonly Regex MoneyRegex = new(
        @"\$\s?\d[\d,]*(?:\.\d{2})?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches rate vocabulary, or a number followed by "%" or "percent". It is used as an offer
    /// signal and as an evidence-detail signal.
    /// </summary>
    private static readonly Regex RateRegex = new(
        @"\b(?:apr|rate|interest|financ(?:e|ing)|\d+(?:\.\d+)?\s*(?:%|percent))\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts three date shapes: a month name or abbreviation followed by a one- or two-digit day,
    /// an ISO date starting with 20, or a slash date with a two- to four-digit year.
    /// </summary>
    private static readonly Regex DateRegex = new(
        @"\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\s+\d{1,2}\b|\b20\d{2}-\d{2}-\d{2}\b|\b\d{1,2}/\d{1,2}/\d{2,4}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Deadline and status wording. It counts as evidence in the dispute check, the offer-signal
    /// count and the final off-topic pass.
    /// </summary>
    private static readonly Regex DeadlineRegex = new(
        @"\b(?:by|before|due|deadline|expires?|ends?|good through|respond by|send by|upload by|provide by)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Transactional vocabulary. It is used only in the final off-topic pass, where it can spare a
    /// message-evidence item that has low query overlap.
    /// </summary>
    private static readonly Regex EvidenceDetailRegex = new(
        @"\b(?:receipt|invoice|paid|charged|charge|refund|deposit|total|balance|payment|order|confirmation|account|case|ticket|claim|contract|quote|offer|deal|terms?|deadline|expires?|apr|rate|financing)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Any one of these words in the stripped query sets highStakes. That enables
    /// AuditSourceGrounding and makes the final off-topic pass stricter and more severe.
    /// </summary>
    private static readonly string[] HighStakesTerms =
    [
        "attorney", "authorization", "bank", "billing", "card", "charge", "chargeback", "claim",
        "contract", "court", "diagnosis", "dispute", "expense", "financial", "government",
        "health", "insurance", "invoice", "irs", "lawyer", "legal", "medical", "payment",
        "prescription", "receipt", "refund", "tax"
    ];

    /// <summary>
    /// These terms also count as high stakes through LooksHighStakes. With the dispute terms, they
    /// drive requiresMessageEvidence. Without the two invoice forms, they trigger the missing-money
    /// check.
    /// </summary>
    private static readonly string[] ReceiptIntentTerms =
    [
        "expense", "expenses", "itemize", "reimburse", "reimbursement", "receipt", "receipts",
        "invoice", "invoices"
    ];

    /// <summary>
    /// Any match triggers the thin-options check in AuditIntentCoverage.
    /// </summary>
    private static readonly string[] ComparisonIntentTerms =
    [
        "compare", "comparison", "deal", "deals", "offer", "offers", "quote", "quotes"
    ];

    /// <summary>
    /// These feed requiresMessageEvidence and the dispute thin-evidence check.
    /// </summary>
    private static readonly string[] DisputeIntentTerms =
    [
        "billing", "charge", "charges", "chargeback", "closure", "dispute", "disputed",
        "evidence", "refund", "refunds"
    ];

    /// <summary>
    /// Passes no term frequencies, so the aggregate grounding pass always takes the raw-coverage
    /// fallback branch.
    /// </summary>
    public ContextPackAuditResult Audit(ContextPackRequest request, ContextPack pack)
        => Audit(request, pack, termFrequencies: null);

    public ContextPackAuditResult Audit(
        ContextPackRequest request,
        ContextPack pack,
        ContextTermFrequencies? termFrequencies)
    {
        // Shared issue list. Each audit pass below appends to it in call order.
        var issues = new List<ContextPackAuditIssue>();
        // With no suppression policy, every analyzer call receives a null predicate.
        Func<string, bool>? isSuppressedTerm = termSuppressionPolicy is null
            ? null
            : termSuppressionPolicy.IsSuppressedTerm;
        // Groups sources by id, ignoring case. Null ids fall into the empty-string group, so one
        // grouping serves both duplicate-id and missing-id detection.
        var sourceGroups = pack.Sources
            .GroupBy(source => source.Id ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Keeps only the first source of each non-blank id. For example, sources "S1" and "s1"
        // collapse to one entry, and the second is invisible to every later lookup.
        var sourceById = sourceGroups
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Every non-blank id referenced by any item. It is used only to detect unused sources.
        var referencedSourceIds = pack.Items
            .SelectMany(i => i.SourceIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Produces one issue per duplicated id, not per extra copy. For example, three items with
        // id "a" yield a single duplicate-item-id issue.
        foreach (var group in pack.Items
                     .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                     .GroupBy(item => item.Id!, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "duplicate-item-id",
                Severity = ContextPackAuditSeverity.Blocking,
                Message = "The context pack contains duplicate item ids.",
                ItemId = group.Key
            });
        }

        // This also covers the blank-key group. Two sources without ids therefore raise
        // duplicate-source-id with an empty SourceId as well as source-missing-id.
        foreach (var group in sourceGroups.Where(group => group.Count() > 1))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "duplicate-source-id",
                Severity = ContextPackAuditSeverity.Blocking,
                Message = "The context pack contains duplicate source ids.",
                SourceId = group.Key
            });
        }

        // Produces a single issue however many sources lack an id.
        if (sourceGroups.Any(group => string.IsNullOrWhiteSpace(group.Key)))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "source-missing-id",
                Severity = ContextPackAuditSeverity.Blocking,
                Message = "A context source has no id."
            });
        }

        // An empty pack is blocking. Because repair requires at least one item, it never requests
        // repair.
        if (pack.Items.Count == 0)
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "empty-context-pack",
                Severity = ContextPackAuditSeverity.Blocking,
                Message = "The context pack has no items."
            });
        }

        // One item can raise several blocking issues at once, one for each failed provenance rule.
        foreach (var item in pack.Items)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "item-missing-id",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "A context item has no id."
                });
            }

            // Blank references are dropped first. An item whose references are all blank therefore
            // raises both item-without-source and invalid-item-source.
            var sourceIds = item.SourceIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
            if (sourceIds.Length == 0)
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "item-without-source",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "A context item has no source provenance.",
                    ItemId = item.Id,
                    SuggestedAction = "remove-item"
                });
            }

            // Compares ignoring case, so "m1" and "M1" on one item count as one duplicate.
            foreach (var sourceGroup in sourceIds.GroupBy(id => id, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "duplicate-item-source",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "A context item references the same source more than once.",
                    ItemId = item.Id,
                    SourceId = sourceGroup.Key
                });
            }

            // Checks the unfiltered list, because the filtered sourceIds array no longer contains
            // blanks.
            if (item.SourceIds.Any(id => string.IsNullOrWhiteSpace(id)))
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "invalid-item-source",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "A context item contains an empty source reference.",
                    ItemId = item.Id
                });
            }

            foreach (var sourceId in sourceIds)
            {
                // Lookup is case-insensitive. A reference to a duplicated source id therefore
                // still resolves to the first copy.
                if (!sourceById.ContainsKey(sourceId))
                {
                    issues.Add(new ContextPackAuditIssue
                    {
                        Code = "missing-source",
                        Severity = ContextPackAuditSeverity.Blocking,
                        Message = "A context item references a source that is not present in the pack.",
                        ItemId = item.Id,
                        SourceId = sourceId
                    });
                }
            }
        }

        // Each unreferenced source costs only 0.015 through its Info severity.
        foreach (var source in pack.Sources)
        {
            if (!referencedSourceIds.Contains(source.Id))
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "unused-source",
                    Severity = ContextPackAuditSeverity.Info,
                    Message = "A context source is not referenced by any item.",
                    SourceId = source.Id
                });
            }
        }

        // The stripped query feeds every query-derived value below. Only LooksMultiSourceQuestion
        // reads the raw request.Query.
        var queryForAudit = ContextQueryAnalyzer.StripSyntheticAnnotations(request.Query);
        // queryTerms drive overlap counting and the final off-topic pass. topicTerms act as a
        // fallback and drive specific overlap. The anchors drive the strict gates.
        var queryTerms = BuildQueryTerms(queryForAudit);
        var topicTerms = ContextQueryAnalyzer.BuildQueryTopicTerms(queryForAudit, isSuppressedTerm);
        var queryAnchors = ContextQueryAnalyzer.ExtractStrictAnchors(queryForAudit, isSuppressedTerm);
        var highStakes = LooksHighStakes(queryForAudit);
        // An item is direct message evidence only when its kind is "message-evidence" and at least
        // one of its resolvable sources has kind "message".
        var directMessageItems = pack.Items
            .Where(item => IsDirectMessageEvidence(item, sourceById))
            .ToArray();
        // Unlike directMessageItems, this list accepts items of any kind that reference a message
        // source.
        var messageSourceBackedItems = pack.Items
            .Where(item => item.SourceIds.Any(id => sourceById.TryGetValue(id, out var source)
                                                    && source.Kind.Equals("message", StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Joins the text of every item, not only message items, with its source titles and
        // excerpts. The intent checks search this text.
        var evidenceText = BuildCombinedEvidenceText(pack, sourceById);
        // When no coverage attempts are recorded, message lanes are assumed to exist. Otherwise an
        // attempt on the "messages" or "message-evidence" lane is required.
        var hasMessageLanes = pack.Coverage.Attempts.Count == 0 ||
                              pack.Coverage.Attempts.Any(attempt =>
                                  attempt.Lane.Equals("messages", StringComparison.OrdinalIgnoreCase) ||
                                  attempt.Lane.Equals("message-evidence", StringComparison.OrdinalIgnoreCase));
        // Message evidence is required only when the query has a receipt or dispute term, coverage
        // lists at least one collection, and message lanes exist.
        var requiresMessageEvidence = (ContainsAny(queryForAudit, ReceiptIntentTerms) || ContainsAny(queryForAudit, DisputeIntentTerms))
                                     && pack.Coverage.Collections.Count > 0
                                     && hasMessageLanes;

        // These passes share the issues list. The order decides which severity FlagOffTopic
        // records for an item and what AuditBudget sees.
        AuditSourceGrounding(request, highStakes, requiresMessageEvidence, messageSourceBackedItems, pack, issues);
        AuditIntentCoverage(queryForAudit, directMessageItems, evidenceText, issues);
        // The strict gates are on by default. Only the hint value "off", ignoring case, disables
        // them. That skips the quoted-anchor, named-anchor and aggregate grounding gates, but the
        // final per-item off-topic pass still runs.
        var enforceStrictGroundingGates = true;
        if (request.Hints.TryGetValue("context.discriminative-topic-gate", out var topicGate)
            && topicGate.Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            enforceStrictGroundingGates = false;
        }

        AuditQueryAnchorAndOffTopicGrounding(
            queryForAudit,
            queryTerms,
            topicTerms,
            queryAnchors,
            termFrequencies,
            isSuppressedTerm,
            sourceById,
            pack,
            directMessageItems,
            highStakes,
            enforceStrictGroundingGates,
            issues);
        // Only direct message items are checked for quoted-thread aggregates.
        AuditThreadAggregates(directMessageItems, issues);
        // Must run last, because it only reports when issues of Notice severity or higher already
        // exist.
        AuditBudget(request, pack, issues);

        // Example: one Warning and two Notices give 1 - 0.20 - 0.15 = 0.65.
        var score = ComputeScore(issues);
        // Passing needs a score of at least 0.82 and no Blocking issue. A single Warning already
        // drops the score to 0.80 and fails. Two Notices give 0.85 and pass.
        var passed = score >= 0.82 && issues.All(i => i.Severity != ContextPackAuditSeverity.Blocking);
        var repairableGroundingIssue = issues.Any(IsRepairableIssue);
        // Repair is suggested only for a non-empty pack that has a repairable suggested action,
        // any issue at Warning severity or above, or a score under 0.74. For example, four Notices
        // give 0.70 and request repair.
        var shouldAttemptRepair = pack.Items.Count > 0 &&
                                  (repairableGroundingIssue ||
                                   issues.Any(i => i.Severity >= ContextPackAuditSeverity.Warning) ||
                                   score < 0.74);

        // Score is rounded to three decimals here, after the pass decision used the unrounded
        // value. The queryTerms signal lists at most the first 12 terms in set enumeration order.
        return new ContextPackAuditResult
        {
            Score = Math.Round(score, 3),
            Passed = passed,
            ShouldAttemptRepair = shouldAttemptRepair,
            Issues = issues,
            Signals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["highStakes"] = highStakes.ToString(),
                ["itemCount"] = pack.Items.Count.ToString(),
                ["sourceCount"] = pack.Sources.Count.ToString(),
                ["directMessageEvidenceCount"] = directMessageItems.Length.ToString(),
                ["queryTerms"] = string.Join(",", queryTerms.Take(12))
            }
        };
    }

    /// <summary>
    /// Checks whether high-stakes or receipt/dispute queries are backed by items that cite message
    /// sources. It adds at most one issue.
    /// </summary>
    private static void AuditSourceGrounding(
        ContextPackRequest request,
        bool highStakes,
        bool requiresMessageEvidence,
        IReadOnlyList<ContextItem> messageBackedItems,
        ContextPack pack,
        List<ContextPackAuditIssue> issues)
    {
        // Does nothing when the query is neither high stakes nor in need of message evidence.
        if (!highStakes && !requiresMessageEvidence)
            return;

        if (messageBackedItems.Count == 0)
        {
            // Dense memory/document packs can be legitimate answers by themselves. Only
            // promote the missing-lane signal when the scenario actually has message lanes
            // or is asking for receipt/expense reconstruction.
            if (!requiresMessageEvidence)
                return;

            issues.Add(new ContextPackAuditIssue
            {
                Code = "missing-direct-message-evidence",
                Severity = ContextPackAuditSeverity.Warning,
                Message = "High-stakes context has no message-backed evidence items; source-level details may be missing.",
                SuggestedAction = "prioritize-message-evidence"
            });
            return;
        }

        // Fires only when the pack has more than two items, exactly one of them is message-backed,
        // and the raw query has a multi-source word. For example, "compare all offers" with 3
        // items and 1 message-backed item yields a Notice.
        var adjacentOnly = pack.Items.Count > 2
                           && messageBackedItems.Count == 1
                           && LooksMultiSourceQuestion(request.Query);
        if (adjacentOnly)
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "low-direct-message-evidence",
                Severity = ContextPackAuditSeverity.Notice,
                Message = "The question likely needs multiple source messages, but only one message-backed evidence item survived the pack."
            });
        }
    }

    /// <summary>
    /// Runs three independent intent checks. Each needs at least one direct message item, and each
    /// searches the whole pack's evidence text, not just the message items.
    /// </summary>
    private static void AuditIntentCoverage(
        string query,
        IReadOnlyList<ContextItem> directMessageItems,
        string evidenceText,
        List<ContextPackAuditIssue> issues)
    {
        // Invoice forms are excluded from the receipt terms here. Amount wording such as "how
        // much" or "total" triggers the check as well.
        if ((ContainsAny(query, ReceiptIntentTerms.Where(t => t is not ("invoice" or "invoices"))) ||
             Regex.IsMatch(query, @"\b(amount|amounts|cost|total|balance|how much|itemiz\w*)\b", RegexOptions.IgnoreCase))
            && directMessageItems.Count > 0
            && !MoneyRegex.IsMatch(evidenceText))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "receipt-intent-missing-money",
                Severity = ContextPackAuditSeverity.Warning,
                Message = "A receipt/expense question has direct evidence, but the pack has no visible amounts."
            });
        }

        // The required count is capped by the number of items. With one direct item, one offer
        // signal suffices. With five, at least two are needed.
        if (ContainsAny(query, ComparisonIntentTerms)
            && directMessageItems.Count > 0
            && CountItemsWithOfferSignals(directMessageItems) < Math.Min(2, directMessageItems.Count))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "comparison-intent-thin-options",
                Severity = ContextPackAuditSeverity.Notice,
                Message = "A comparison question has too little offer/quote/rate/amount evidence to rank options confidently."
            });
        }

        // Fires only when the evidence text has no money, no date and no deadline/status wording
        // at all.
        if (ContainsAny(query, DisputeIntentTerms)
            && directMessageItems.Count > 0
            && !MoneyRegex.IsMatch(evidenceText)
            && !DateRegex.IsMatch(evidenceText)
            && !DeadlineRegex.IsMatch(evidenceText))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "dispute-intent-thin-evidence",
                Severity = ContextPackAuditSeverity.Notice,
                Message = "A dispute/account question has message evidence, but lacks obvious dates, amounts, or deadline/status markers."
            });
        }
    }

    /// <summary>
    /// Runs the query grounding passes in sequence: the quoted-phrase gate or the named-anchor
    /// gate, then aggregate term grounding of message evidence, then a per-item overlap check. The
    /// gates return early when nothing in the pack is grounded.
    /// </summary>
    private static void AuditQueryAnchorAndOffTopicGrounding(
        string query,
        IReadOnlySet<string> queryTerms,
        IReadOnlySet<string> topicTerms,
        ContextQueryAnchors anchors,
        ContextTermFrequencies? termFrequencies,
        Func<string, bool>? isSuppressedTerm,
        IReadOnlyDictionary<string, ContextSource> sourceById,
        ContextPack pack,
        IReadOnlyList<ContextItem> directMessageItems,
        bool highStakes,
        bool enforceStrictGroundingGates,
        List<ContextPackAuditIssue> issues)
    {
        if (pack.Items.Count == 0)
            return;

        // Each item is flagged as off-topic at most once.
        var flaggedOffTopicItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first flag for an item wins. A later call for the same id is ignored even if its
        // severity is higher, so the order of the passes decides the recorded severity.
        void FlagOffTopic(ContextItem item, ContextPackAuditSeverity severity, string message)
        {
            if (!flaggedOffTopicItemIds.Add(item.Id))
                return;
            // The issue code depends only on item kind, not on whether the item references a
            // message source.
            var messageKind = IsMessageEvidenceKind(item);
            issues.Add(new ContextPackAuditIssue
            {
                Code = messageKind ? "off-topic-message-evidence" : "off-topic-context-evidence",
                Severity = severity,
                Message = message,
                ItemId = item.Id,
                SuggestedAction = "remove-item"
            });
        }

        // Pre-compute one text blob per item (item text + source title + excerpt), used by
        // every anchor-grounding check below.
        var itemBlobs = new string[pack.Items.Count];
        // Builds one blob per item, by index, so itemBlobs[i] always corresponds to pack.Items[i].
        for (var i = 0; i < pack.Items.Count; i++)
            itemBlobs[i] = BuildItemAndSourceText(pack.Items[i], sourceById);

        // Quoted phrase/identifier anchors gate all retrieved items, including thread siblings
        // and items with empty provenance.
        if (enforceStrictGroundingGates && anchors.QuotedPhrases.Count > 0)
        {
            // Counts matching items, but only zero versus non-zero matters below.
            var anyGrounded = 0;
            for (var i = 0; i < pack.Items.Count; i++)
            {
                if (ContextQueryAnalyzer.MatchesAnyQuotedPhrase(itemBlobs[i], anchors.QuotedPhrases))
                    anyGrounded++;
            }

            // Without any match, one blocking summary is added and every item is flagged Blocking
            // before returning, which skips all later passes. For example, four items give five
            // Blocking issues and the score clamps to 0.
            if (anyGrounded == 0)
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "missing-quoted-anchor",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "None of the retrieved items match the query's quoted phrase/subject anchor."
                });
                foreach (var item in pack.Items)
                {
                    FlagOffTopic(item, ContextPackAuditSeverity.Blocking, "An item does not match the query's required quoted phrase/subject anchor.");
                }
                return;
            }

            // When the query's anchors are only quoted phrases, each item that does not match is
            // flagged Warning. Thread and conversation siblings are spared.
            if (anchors.HasQuotedOnlyAnchors)
            {
                for (var i = 0; i < pack.Items.Count; i++)
                {
                    var item = pack.Items[i];
                    if (ContextQueryAnalyzer.MatchesAnyQuotedPhrase(itemBlobs[i], anchors.QuotedPhrases))
                        continue;

                    if (HasTag(item, "thread-sibling") || HasTag(item, "conversation-sibling"))
                        continue;

                    FlagOffTopic(item, ContextPackAuditSeverity.Warning, "An item does not match the query's quoted phrase/subject anchor.");
                }
            }
        }
        else if (enforceStrictGroundingGates && anchors.HasStrictNamedAnchors)
        {
            // Require at least one retrieved item that grounds a proper-noun / identifier anchor.
            var anyGrounded = 0;
            // Reached only when there are no quoted phrases. An item counts as grounded if it
            // matches a strict anchor or a distinctive phrase.
            for (var i = 0; i < pack.Items.Count; i++)
            {
                if (ContextQueryAnalyzer.MatchesStrictAnchor(itemBlobs[i], anchors, isSuppressedTerm)
                    || ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(itemBlobs[i], anchors.DistinctivePhrases))
                {
                    anyGrounded++;
                }
            }

            // Same early exit as the quoted gate: everything is flagged Blocking and later passes
            // are skipped.
            if (anyGrounded == 0)
            {
                issues.Add(new ContextPackAuditIssue
                {
                    Code = "ungrounded-query-anchor",
                    Severity = ContextPackAuditSeverity.Blocking,
                    Message = "None of the retrieved items match any named entity or identifier anchor in the query."
                });
                foreach (var item in pack.Items)
                {
                    FlagOffTopic(item, ContextPackAuditSeverity.Blocking, "An item does not ground any named entity or identifier anchor in the query.");
                }
                return;
            }
        }

        // Prefers grounding terms and falls back to topic terms only when the grounding set is
        // empty.
        var effectiveTopicTerms = queryTerms.Count > 0 ? queryTerms : topicTerms;
        var queryEvidenceTerms = ContextQueryAnalyzer.BuildEvidenceTermSet(query);

        // Aggregate message-evidence grounding: when the query has multiple content terms and
        // none of the retrieved message items is sufficiently grounded, the pack is off-topic
        // for the user's question.
        if (enforceStrictGroundingGates
            && !anchors.HasStrictNamedAnchors
            && effectiveTopicTerms.Count >= 3
            && directMessageItems.Count > 0)
        {
            // With corpus statistics, every direct message item is examined without an early exit,
            // so every ungrounded non-sibling item is flagged.
            if (termFrequencies?.HasCorpus == true)
            {
                // Corpus IDF: a message item is grounded by a distinctive phrase, by IDF-weighted
                // coverage of at least 45% of the query terms, or by overlapping at least two
                // query terms and two evidence terms.
                var anyGrounded = 0;
                for (var i = 0; i < pack.Items.Count; i++)
                {
                    var item = pack.Items[i];
                    if (!IsDirectMessageEvidence(item, sourceById))
                        continue;

                    var itemText = itemBlobs[i];
                    var hasPhrase = ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(itemText, anchors.DistinctivePhrases);
                    var coverage = ContextQueryAnalyzer.ComputeIdfCoverage(
                        itemText,
                        effectiveTopicTerms,
                        termFrequencies);
                    // A rewording hit needs at least two shared query terms and at least two
                    // shared evidence terms, and evidence terms must exist at all.
                    var multiTermRewordingHit = queryEvidenceTerms.Count > 0
                        && CountQueryOverlap(itemText, effectiveTopicTerms) >= 2
                        && ContextQueryAnalyzer.CountEvidenceTermOverlap(itemText, queryEvidenceTerms) >= 2;
                    // Example: coverage of 0.40 with no phrase and no rewording hit leaves the
                    // item ungrounded and flags it Warning unless it is a sibling.
                    if (hasPhrase || coverage.CoverageRatio >= 0.45 || multiTermRewordingHit)
                        anyGrounded++;
                    else
                    {
                        // Thread and conversation siblings keep their local context.
                        if (!HasTag(item, "thread-sibling")
                            && !HasTag(item, "conversation-sibling"))
                        {
                            FlagOffTopic(item, ContextPackAuditSeverity.Warning, "An item matches only high-frequency words and fails IDF query grounding.");
                        }
                    }
                }

                // The blocking summary is added only when nothing is grounded and every item in
                // the pack is direct message evidence. A mixed pack keeps only the per-item
                // Warnings.
                if (anyGrounded == 0 && directMessageItems.Count == pack.Items.Count)
                {
                    issues.Add(new ContextPackAuditIssue
                    {
                        Code = "low-query-grounding",
                        Severity = ContextPackAuditSeverity.Blocking,
                        Message = "No message-evidence item in the pack achieves sufficient corpus-IDF grounding for the query."
                    });
                }
            }
            else
            {
                // Fallback without corpus statistics: raw 50% query term coverage.
                var anyGrounded = false;
                // Without corpus statistics, the loop stops at the first grounded item, and
                // nothing is flagged unless no item qualifies.
                for (var i = 0; i < pack.Items.Count; i++)
                {
                    var item = pack.Items[i];
                    if (!IsDirectMessageEvidence(item, sourceById))
                        continue;

                    var itemText = itemBlobs[i];
                    var hasPhrase = ContextQueryAnalyzer.MatchesAnyDistinctivePhrase(itemText, anchors.DistinctivePhrases);
                    var coverage = ContextQueryAnalyzer.ComputeIdfCoverage(itemText, effectiveTopicTerms, null);
                    var multiTermRewordingHit = queryEvidenceTerms.Count > 0
                        && CountQueryOverlap(itemText, effectiveTopicTerms) >= 2
                        && ContextQueryAnalyzer.CountEvidenceTermOverlap(itemText, queryEvidenceTerms) >= 2;
                    // Coverage is computed with null frequencies, and the threshold rises to 0.5
                    // from the 0.45 used with a corpus.
                    if (hasPhrase || coverage.CoverageRatio >= 0.5 || multiTermRewordingHit)
                    {
                        anyGrounded = true;
                        break;
                    }
                }

                // Needs at least five effective terms. A query with three or four terms and no
                // grounded item raises nothing here.
                if (!anyGrounded && effectiveTopicTerms.Count >= 5)
                {
                    issues.Add(new ContextPackAuditIssue
                    {
                        Code = "low-query-grounding",
                        Severity = ContextPackAuditSeverity.Blocking,
                        Message = "No message-evidence item matches a distinctive query phrase or at least half of the query's content terms."
                    });
                    // This flags every direct message item, thread siblings included, because this
                    // branch has no sibling exemption.
                    foreach (var item in directMessageItems)
                    {
                        FlagOffTopic(item, ContextPackAuditSeverity.Warning,
                            "A message-evidence item has weak term grounding for the multi-term query.");
                    }
                }
            }
        }

        // The final pass uses only the grounding terms. When these are empty it is skipped, even
        // if topic terms exist.
        if (queryTerms.Count == 0)
            return;

        // Example: three query terms need one overlapping term, and four or more need two.
        var minimumOverlap = queryTerms.Count >= 4 ? 2 : 1;
        for (var i = 0; i < pack.Items.Count; i++)
        {
            var item = pack.Items[i];
            // Items flagged by an earlier pass keep that first severity.
            if (flaggedOffTopicItemIds.Contains(item.Id))
                continue;

            var text = itemBlobs[i];
            var overlap = CountQueryOverlap(text, queryTerms);
            // Without topic terms, specific overlap mirrors plain overlap.
            var specificOverlap = topicTerms.Count > 0
                ? ContextQueryAnalyzer.CountSpecificTermOverlap(text, topicTerms)
                : overlap;
            var hasEvidenceDetail = EvidenceDetailRegex.IsMatch(text) ||
                                    MoneyRegex.IsMatch(text) ||
                                    RateRegex.IsMatch(text) ||
                                    DeadlineRegex.IsMatch(text);
            // A subject supplement is exempt only when it shares at least one query term. Thread
            // and conversation siblings are always exempt.
            var isThreadSibling = HasTag(item, "thread-sibling") || HasTag(item, "conversation-sibling")
                                  || (overlap > 0 && HasTag(item, "subject-supplement"));
            var messageEvidenceKind = IsMessageEvidenceKind(item);
            // A high-relevance item of any non-message kind qualifies. A message-evidence item
            // qualifies only if it is also tagged "semantic".
            var highRelevanceSemantic = item.Relevance >= 0.75 && (!messageEvidenceKind || HasTag(item, "semantic"));
            var hasQuerySignal = overlap > 0 || specificOverlap > 0;
            if (isThreadSibling)
            {
                // Preserve local thread/conversation context and subject supplements that
                // share a query term.
                continue;
            }

            // An item is flagged if it has no query signal and is not high-relevance semantic, or
            // if its overlap is below the minimum and a kind-specific rule holds. Message items
            // need high stakes, or no detail signal with relevance under 0.70. Other items need
            // high stakes or relevance under 0.70. Example: a message item in a non-high-stakes
            // query, with relevance 0.6, one overlap against four query terms and no detail
            // signal, is flagged.
            if ((!hasQuerySignal && !highRelevanceSemantic)
                || (overlap < minimumOverlap && (messageEvidenceKind
                    ? (highStakes || (!hasEvidenceDetail && item.Relevance < 0.70))
                    : (highStakes || item.Relevance < 0.70))))
            {
                // For high stakes, message items are Blocking and other items Warning. Otherwise,
                // a message item with no query signal is Warning and everything else is Notice.
                // The example above therefore gets Notice.
                var severity = highStakes
                    ? (messageEvidenceKind ? ContextPackAuditSeverity.Blocking : ContextPackAuditSeverity.Warning)
                    : messageEvidenceKind && !hasQuerySignal
                        ? ContextPackAuditSeverity.Warning
                        : ContextPackAuditSeverity.Notice;
                var message = messageEvidenceKind && highStakes
                    ? "A message-evidence item appears unrelated to the high-stakes query."
                    : messageEvidenceKind
                        ? "A message-evidence item appears unrelated to the query and lacks useful detail signals."
                        : "A context item appears unrelated to the scoped query.";
                FlagOffTopic(item, severity, message);
            }
        }
    }

    private static void AuditThreadAggregates(IReadOnlyList<ContextItem> directMessageItems, List<ContextPackAuditIssue> issues)
    {
        // Counts the direct message items that are not quoted-thread aggregates. That count sets
        // the severity of each aggregate issue.
        var atomicMessageCount = directMessageItems.Count(i => !ContextQueryAnalyzer.LooksLikeQuotedThreadAggregate(i.Text));

        foreach (var aggregate in directMessageItems.Where(i => ContextQueryAnalyzer.LooksLikeQuotedThreadAggregate(i.Text)))
        {
            // With at least two atomic messages, the issue is Info and suggests demotion, which
            // makes it repairable. Otherwise it is Notice with no action.
            issues.Add(new ContextPackAuditIssue
            {
                Code = "thread-aggregate-evidence",
                Severity = atomicMessageCount >= 2 ? ContextPackAuditSeverity.Info : ContextPackAuditSeverity.Notice,
                Message = "A quoted-thread aggregate survived in the pack; atomic source messages are usually safer evidence.",
                ItemId = aggregate.Id,
                SuggestedAction = atomicMessageCount >= 2 ? "demote-item" : null
            });
        }
    }

    private static void AuditBudget(ContextPackRequest request, ContextPack pack, List<ContextPackAuditIssue> issues)
    {
        // A non-positive budget disables the check.
        if (request.Policy.MaxTokens <= 0)
            return;

        // Example: with MaxTokens 4000, a pack of 3800 or more estimated tokens and at least one
        // Notice-or-higher issue adds this Notice.
        if (pack.EstimatedTokens >= request.Policy.MaxTokens * 0.95 && issues.Any(i => i.Severity >= ContextPackAuditSeverity.Notice))
        {
            issues.Add(new ContextPackAuditIssue
            {
                Code = "budget-saturated-with-issues",
                Severity = ContextPackAuditSeverity.Notice,
                Message = "The pack is near its token budget while audit issues are present; cleanup may improve answer quality."
            });
        }
    }

    /// <summary>
    /// Requires both the message-evidence item kind and a reference that resolves to a source of
    /// kind "message".
    /// </summary>
    private static bool IsDirectMessageEvidence(ContextItem item, IReadOnlyDictionary<string, ContextSource> sourceById)
        => IsMessageEvidenceKind(item)
           && item.SourceIds.Any(id => sourceById.TryGetValue(id, out var source)
                                       && source.Kind.Equals("message", StringComparison.OrdinalIgnoreCase));

    private static bool IsMessageEvidenceKind(ContextItem item)
        => item.Kind.Equals("message-evidence", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the only actions that count as repairable: removal from off-topic and
    /// item-without-source issues, demotion of thread aggregates, and message prioritisation.
    /// </summary>
    private static bool IsRepairableIssue(ContextPackAuditIssue issue)
    {
        return issue.SuggestedAction is "remove-item" or "demote-item" or "prioritize-message-evidence";
    }

    /// <summary>
    /// Receipt and expense wording counts as high stakes even without a financial or legal term.
    /// </summary>
    private static bool LooksHighStakes(string query)
        => ContainsAny(query, HighStakesTerms) || ContainsAny(query, ReceiptIntentTerms);

    private static bool LooksMultiSourceQuestion(string query)
        => ContainsAny(query, ["all", "compare", "deals", "documents", "evidence", "history", "itemize", "offers", "receipts", "timeline"]);

    /// <summary>
    /// Looks only at item text, not at source titles or excerpts, unlike the combined evidence
    /// text.
    /// </summary>
    private static int CountItemsWithOfferSignals(IEnumerable<ContextItem> items)
        => items.Count(item => MoneyRegex.IsMatch(item.Text) || RateRegex.IsMatch(item.Text) || DeadlineRegex.IsMatch(item.Text)
            || ContainsAny(item.Text, ["offer", "quote", "deal", "terms", "financing", "discount"]));

    private static string BuildCombinedEvidenceText(ContextPack pack, IReadOnlyDictionary<string, ContextSource> sourceById)
        => string.Join("\n", pack.Items.Select(i => BuildItemAndSourceText(i, sourceById)));

    /// <summary>
    /// Source ids that do not resolve, or that resolve to blank titles and excerpts, add nothing.
    /// The item text always comes first.
    /// </summary>
    private static string BuildItemAndSourceText(ContextItem item, IReadOnlyDictionary<string, ContextSource> sourceById)
    {
        var sourceText = string.Join(" ", item.SourceIds
            .Select(id => sourceById.TryGetValue(id, out var source) ? $"{source.Title} {source.Excerpt}" : string.Empty)
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return item.Text + " " + sourceText;
    }

    private static IReadOnlySet<string> BuildQueryTerms(string query)
    {
        return ContextQueryAnalyzer.BuildQueryGroundingTerms(query);
    }

    /// <summary>
    /// Counts distinct normalized tokens found in the term set, so repeats count once. For example,
    /// "refund refund" against the term "refund" gives 1.
    /// </summary>
    private static int CountQueryOverlap(string text, IReadOnlySet<string> queryTerms)
    {
        if (queryTerms.Count == 0 || string.IsNullOrWhiteSpace(text))
            return 0;

        return WordRegex.Matches(text)
            .Select(m => NormalizeTerm(m.Value))
            .Where(queryTerms.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    private static string NormalizeTerm(string term)
    {
        return ContextQueryAnalyzer.NormalizeGroundingTerm(term);
    }

    private static bool HasTag(ContextItem item, string tag)
        => item.Tags.Any(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));

    private static bool ContainsAny(string text, params string[] terms)
        => ContainsAny(text, (IEnumerable<string>)terms);

    /// <summary>
    /// Matches whole normalized tokens, not substrings, so a term can only match a token that
    /// WordRegex produces. A blank text always returns false.
    /// </summary>
    private static bool ContainsAny(string text, IEnumerable<string> terms)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var textTerms = WordRegex.Matches(text)
            .Select(match => NormalizeTerm(match.Value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return terms.Select(NormalizeTerm).Any(textTerms.Contains);
    }

    /// <summary>
    /// Starts at 1.0 and subtracts 0.38 per Blocking, 0.20 per Warning, 0.075 per Notice and 0.015
    /// for any other severity, then clamps to the range 0 to 1. For example, three Blocking issues
    /// would reach -0.14 and clamp to 0.
    /// </summary>
    private static double ComputeScore(IEnumerable<ContextPackAuditIssue> issues)
    {
        var score = 1.0;
        foreach (var issue in issues)
        {
            score -= issue.Severity switch
            {
                ContextPackAuditSeverity.Blocking => 0.38,
                ContextPackAuditSeverity.Warning => 0.20,
                ContextPackAuditSeverity.Notice => 0.075,
                _ => 0.015
            };
        }

        return Math.Clamp(score, 0, 1);
    }
}

using System.Linq;

namespace SydeTor.Knowledge;

/// <summary>
/// FindingCount is every supplied finding. MatchedCount counts findings placed under at least one
/// issue, so a finding under several issues counts once. Buckets holds one entry per issue in input
/// order, then the unassigned bucket last.
/// </summary>
public sealed record EvidenceIssueMap(
    int FindingCount,
    int MatchedCount,
    IReadOnlyList<EvidenceIssueBucket> Buckets)
{
    /// <summary>A bounded map could not place this finding in any supplied issue bucket.</summary>
    public const string Unassigned = "unassigned";

    /// <summary>
    /// Finds cited evidence without running a language model: the source and version match, the
    /// exact evidence span either nests inside the finding's quote or partially overlaps it, and
    /// the overlapping characters are identical. Works from the span and quote the model claimed,
    /// checking the substring directly, so the result is deterministic.
    /// </summary>
    public static HashSet<int> FindCitationOverlaps(
        IReadOnlyList<GroundedEvidenceFinding> findings,
        IEnumerable<FilingCitation> citations)
    {
        // Only evidence citations with a non-empty span whose quote length equals the span width
        // are kept, so offsets computed from Start always fall inside Quote.
        var byVersion = citations
            .Where(c => c.Kind == "evidence"
                && c.Start >= 0 && c.End > c.Start
                && c.Quote?.Length == c.End - c.Start)
            .ToLookup(c => (c.Source, c.Version));
        var cited = new HashSet<int>();
        for (var i = 0; i < findings.Count; i++)
        {
            var row = findings[i];
            // The same length rule applies to findings; without it the slice offsets below could
            // run past the quote.
            if (row.Start < 0 || row.End <= row.Start
                || row.Finding.Quote.Length != row.End - row.Start)
            {
                continue;
            }
            foreach (var citation in byVersion[(row.SourceId, row.Version)])
            {
                // Example: citation 10..20 and finding 15..30 overlap at 15..20, which compares
                // finding quote from 0 and citation quote from 5, both for 5 characters. Spans
                // that only touch give end == start and never match.
                var start = Math.Max(citation.Start, row.Start);
                var end = Math.Min(citation.End, row.End);
                if (end > start && row.Finding.Quote.AsSpan(start - row.Start, end - start)
                    .SequenceEqual(citation.Quote.AsSpan(start - citation.Start, end - start)))
                {
                    cited.Add(i);
                    // One matching citation is enough to mark the finding.
                    break;
                }
            }
        }
        return cited;
    }

    /// <summary>
    /// Builds a bounded issue map from renderable findings. A finding may appear under more than
    /// one selected issue; findings that match no issue are kept in the unassigned bucket.
    /// Contradictions appear before uncertainty and supports inside each issue, and within each
    /// stance the source groups are interleaved in their original order so no source's findings
    /// appear in a trailing block. At most 24 issues per map and 32 terms per issue are accepted.
    /// </summary>
    public static EvidenceIssueMap Build(
        IReadOnlyList<GroundedEvidenceFinding> findings, IReadOnlyList<EvidenceIssue> issues,
        CancellationToken ct = default)
    {
        if (issues.Count is < 1 or > 24)
        {
            throw new ArgumentException("Supply between one and 24 issues per map.");
        }
        // Seeded with the reserved name, so an issue called unassigned in any casing is rejected
        // as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Unassigned };
        foreach (var issue in issues)
        {
            if (issue is null || string.IsNullOrWhiteSpace(issue.Name) || !names.Add(issue.Name.Trim())
                || issue.Name.Length > 160 || issue.Name != issue.Name.Trim()
                || issue.Terms is not { Length: > 0 and <= 32 }
                || issue.Terms.Any(term => string.IsNullOrWhiteSpace(term) || term.Length > 160
                    || term != term.Trim()))
            {
                throw new ArgumentException(
                    "Each issue needs a unique name and short words or phrases. The name unassigned is reserved.");
            }
        }
        // One list per issue plus a final list at index ^1 for unassigned findings.
        var buckets = issues.Select(_ => new List<int>()).Append(new List<int>()).ToArray();
        for (var i = 0; i < findings.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var finding = findings[i].Finding;
            var matched = false;
            for (var issue = 0; issue < issues.Count; issue++)
            {
                // Case-insensitive substring match on proposition or quote; every issue is tested,
                // so one finding can enter several buckets.
                if (issues[issue].Terms.Any(term => finding.Proposition.Contains(term,
                        StringComparison.OrdinalIgnoreCase) || finding.Quote.Contains(term,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    buckets[issue].Add(i);
                    matched = true;
                }
            }
            // Every finding must remain reachable, so non-matches fall through to the fixed review
            // bucket rather than being silently omitted from an otherwise total map.
            if (!matched)
            {
                buckets[^1].Add(i);
            }
        }
        return new EvidenceIssueMap(findings.Count,
            findings.Count - buckets[^1].Count,
            issues.Select(i => i.Name).Append(Unassigned).Select((name, i) => Bucket(name, buckets[i])).ToArray());

        EvidenceIssueBucket Bucket(string name, List<int> ids)
        {
            var stances = ids.GroupBy(id => findings[id].Finding.Stance).ToArray();
            // OrderBy is stable, so unrecognised stances keep their first-seen order after
            // supports.
            var lanes = stances.OrderBy(group => group.Key switch
                {
                    "contradicts" => 0,
                    "uncertain" => 1,
                    "supports" => 2,
                    _ => 3,
                })
                .Select(group => Interleave(group.GroupBy(id => findings[id].SourceId)
                    .Select(rows => rows.AsEnumerable())));
            // The stance lanes are concatenated in order. Contradicts [a, b] and supports [c]
            // yield a, b, c.
            return new EvidenceIssueBucket(name, lanes.SelectMany(lane => lane).ToArray(),
                stances.ToDictionary(g => g.Key, g => g.Count()),
                ids.Select(id => findings[id].SourceId).Distinct(StringComparer.Ordinal).Count());
        }
    }

    /// <summary>
    /// Round-robins over the supplied sequences, taking one item from each in turn, so a large
    /// sequence cannot push its siblings into a trailing block. Queues are dropped once exhausted.
    /// </summary>
    private static IEnumerable<int> Interleave(IEnumerable<IEnumerable<int>> sets)
    {
        // Empty sequences are dropped up front so Dequeue never meets an empty queue. [1, 2, 3]
        // and [4] yield 1, 4, 2, 3.
        var queues = new Queue<Queue<int>>(sets.Select(set => new Queue<int>(set)).Where(set => set.Count > 0));
        while (queues.TryDequeue(out var set))
        {
            yield return set.Dequeue();
            if (set.Count > 0)
            {
                queues.Enqueue(set);
            }
        }
    }
}

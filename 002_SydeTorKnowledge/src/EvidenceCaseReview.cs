/*
 * Records describe model-produced evidence reviews and findings tied to exact source quotations,
 * and the static class checks them. HasCompleteCoverage confirms that passage receipts tile every
 * expected source from zero to its total, with one version and one total per source. Parse strips
 * an optional code fence from a model response, requires a top-level reviewed flag set to true and
 * a findings array, validates each finding, then grounds its quote in the passage text, either at
 * a declared offset or by searching. LocateQuotation falls back to whitespace-collapsed matching
 * through WhitespaceMap, which records original character ranges so a normalized match maps back
 * to source offsets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Brain;

namespace SydeTor.Knowledge;

/// <summary>Every extracted proposition carries the exact quotation proving it.</summary>
public sealed record GroundedEvidenceFinding(
    EvidenceFinding Finding,
    string SourceId,
    string Version,
    int Start,
    int End);

/// <summary>A reviewed exploration of an authenticated source packet.</summary>
public sealed record EvidenceBatchReview([property: JsonRequired] IReadOnlyList<EvidencePassageReview> Reviews);

/// <summary>The response for one explicitly addressed source fragment.</summary>
public sealed record EvidencePassageReview(
    [property: JsonRequired] string PassageId,
    [property: JsonRequired] bool Reviewed,
    [property: JsonRequired] IReadOnlyList<EvidenceFinding> Findings);

/// <summary>The cited-findings response for an entire evidence packet.</summary>
public sealed record CitedEvidenceBatch([property: JsonRequired] IReadOnlyList<CitedEvidencePassage> Reviews);

/// <summary>The cited-findings response for one explicitly addressed source fragment.</summary>
public sealed record CitedEvidencePassage(
    [property: JsonRequired] string PassageId,
    [property: JsonRequired] bool Reviewed,
    [property: JsonRequired] IReadOnlyList<CitedEvidenceFinding> Findings);

/// <summary>A proposition, the boundaries of its exact quotation and causal stance.</summary>
public sealed record CitedEvidenceFinding(
    [property: JsonRequired] string Proposition,
    [property: JsonRequired] string FirstSpan,
    [property: JsonRequired] string LastSpan,
    [property: JsonRequired] string Stance,
    string? EventDate = null);

/// <summary>Deterministic checks for an exploration of authenticated evidence.</summary>
public static class EvidenceCaseReview
{
    public static bool HasCompleteCoverage(
        IEnumerable<EvidenceTraversal.Passage> receipts,
        int expectedSources)
    {
        // Grouping is ordinal, so source ids that differ only in case count as separate sources,
        // and the group count must equal expectedSources exactly.
        var grouped = receipts.GroupBy(p => p.SourceId, StringComparer.Ordinal).ToArray();
        if (expectedSources <= 0 || grouped.Length != expectedSources)
            return false;
        foreach (var packet in grouped)
        {
            // Sorting by Start lets the loop demand contiguity. Parts [0,40) and [40,100) with
            // Total 100 pass, while [0,40) and [35,100) fail because 35 is not the previous End.
            // Every group has at least one element, so parts[0] exists.
            var parts = packet.OrderBy(p => p.Start).ToArray();
            var expected = parts[0];
            var next = 0;
            foreach (var part in parts)
            {
                if (part.Start != next ||
                    part.End <= part.Start ||
                    part.End > expected.Total ||
                    part.Total != expected.Total ||
                    part.Version != expected.Version)
                    return false;
                next = part.End;
            }
            // Requires the last part to reach the source's total, so coverage that stops early is
            // rejected.
            if (next != expected.Total)
                return false;
        }
        return true;
    }

    /// <summary>Parses strict structured JSON and locates each finding in the source.</summary>
    public static IReadOnlyList<GroundedEvidenceFinding> Parse(
        string response,
        EvidenceTraversal.Passage passage)
    {
        var trimmed = response.Trim();
        // Handles a response wrapped in a Markdown code fence: the kept content runs from after
        // the first newline, which drops any language tag, up to the last fence marker.
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            var end = trimmed.IndexOf('\n');
            var fence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
            if (end < 0 || fence <= end)
                throw new FormatException("Incomplete evidence findings JSON.");
            trimmed = trimmed[(end + 1)..fence];
        }

        using var document = JsonDocument.Parse(trimmed);
        // Both property names are matched exactly. Reviewed must be the JSON literal true, so
        // false, a string or a missing flag all throw.
        if (!document.RootElement.TryGetProperty("findings", out var findings) ||
            findings.ValueKind != JsonValueKind.Array ||
            !document.RootElement.TryGetProperty("reviewed", out var reviewed) ||
            reviewed.ValueKind != JsonValueKind.True)
            throw new FormatException("The model did not confirm review of this passage.");
        var results = new List<GroundedEvidenceFinding>();
        foreach (var element in findings.EnumerateArray())
        {
            var finding = JsonSerializer.Deserialize<EvidenceFinding>(
                              element.GetRawText(),
                              new JsonSerializerOptions(JsonSerializerDefaults.Web))
                          ?? throw new FormatException("Missing evidence finding.");
            if (string.IsNullOrWhiteSpace(finding.Proposition) ||
                string.IsNullOrWhiteSpace(finding.Quote) ||
                finding.Stance is not ("supports" or "contradicts" or "context" or "uncertain"))
                throw new FormatException("Each finding needs a proposition, original quotation and evidence stance.");
            (int Index, int Length) located;
            // A declared QuoteStart must match the quote character for character at that offset.
            // When it doesn't, no fallback search is made and the finding is rejected.
            if (finding.QuoteStart is not { } declared)
                located = LocateQuotation(passage.Text, finding.Quote);
            else if (declared >= 0 && declared <= passage.Text.Length - finding.Quote.Length &&
                passage.Text.AsSpan(declared, finding.Quote.Length).SequenceEqual(finding.Quote.AsSpan()))
                located = (declared, finding.Quote.Length);
            else
                located = (-1, 0);
            if (located.Index < 0)
                throw new FormatException("A finding's quotation does not occur in its source passage.");
            // The stored quote is replaced by the passage's own text, so a whitespace-normalized
            // match keeps the source spelling rather than the model's.
            finding = finding with { Quote = passage.Text.Substring(located.Index, located.Length) };
            // Adding passage.Start turns passage-relative offsets into offsets within the whole
            // source.
            results.Add(new GroundedEvidenceFinding(
                finding,
                passage.SourceId,
                passage.Version,
                passage.Start + located.Index,
                passage.Start + located.Index + finding.Quote.Length));
        }
        return results;
    }

    private static (int Index, int Length) LocateQuotation(string original, string quote)
    {
        var exact = original.IndexOf(quote, StringComparison.Ordinal);
        if (exact >= 0)
            return (exact, quote.Length);

        var (mapped, originalStart, originalEnd) = WhitespaceMap(original);
        var (normalized, _, _) = WhitespaceMap(quote);
        if (normalized.Length == 0)
            return (-1, 0);
        var found = mapped.IndexOf(normalized, StringComparison.Ordinal);
        // A normalized match counts only if it is unique. A second occurrence makes the location
        // ambiguous, so not-found is returned.
        if (found < 0 || mapped.IndexOf(normalized, found + 1, StringComparison.Ordinal) >= 0)
            return (-1, 0);
        // For example, original "a  b" maps to "a b" with starts [0,1,3] and ends [1,3,4]. The
        // quote "a\nb" normalizes to "a b" and is found at 0, giving (0, 4-0) = (0,4), which spans
        // the original double space.
        return (originalStart[found], originalEnd[found + normalized.Length - 1] - originalStart[found]);
    }

    /// <summary>
    /// Collapses each whitespace run to one space and drops leading and trailing whitespace. For
    /// every mapped character it keeps the start and exclusive end of the original characters it
    /// stands for.
    /// </summary>
    private static (string Mapped, List<int> Start, List<int> End) WhitespaceMap(string value)
    {
        var mapped = new System.Text.StringBuilder();
        var starts = new List<int>();
        var ends = new List<int>();
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsWhiteSpace(value[index]))
            {
                if (mapped.Length == 0)
                    continue;
                if (mapped[^1] == ' ')
                {
                    // A further whitespace character in the same run widens the existing space's
                    // range instead of adding a character.
                    ends[^1] = index + 1;
                    continue;
                }
                mapped.Append(' ');
            }
            else
            {
                mapped.Append(value[index]);
            }
            starts.Add(index);
            ends.Add(index + 1);
        }
        // A trailing space is removed together with its range entries, so both lists stay aligned
        // with the mapped string.
        if (mapped.Length > 0 && mapped[^1] == ' ')
        {
            mapped.Length--;
            starts.RemoveAt(starts.Count - 1);
            ends.RemoveAt(ends.Count - 1);
        }
        return (mapped.ToString(), starts, ends);
    }
}

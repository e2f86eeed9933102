/*
 * Splits a passage's text into numbered spans, renders them as tagged lines for a reviewer, and
 * turns a review's cited span ids back into slices of the same text. Spans are built once at
 * construction, so Render and Resolve share one list and the ids shown are the ids accepted.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Knowledge;

public sealed class EvidenceSourceSpans(EvidenceTraversal.Passage passage, string passageId)
{
    public sealed record Span(string Id, int Start, int End);
    public IReadOnlyList<Span> Spans { get; } = [..Build(passage.Text, passageId)];

    private static IEnumerable<Span> Build(string text, string passageId)
    {
        var spans = new List<Span>(); var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            var atBoundary = i + 1 == text.Length || char.IsWhiteSpace(text[i + 1]);
            var terminal = ch is '.' or '!' or '?';
            // A span closes at a newline, at '.', '!' or '?' followed by whitespace or text end,
            // or at whitespace once 256 characters have passed since its start; "Hi. Yo" gives
            // [0,3) and [3,6).
            if (ch != '\n' && !(terminal && atBoundary) && (i - start < 256 || !char.IsWhiteSpace(ch))) continue;
            spans.Add(new Span($"{passageId}-S{spans.Count}", start, i + 1)); start = i + 1;
        }
        // Trailing text with no closing character still becomes the last span.
        if (start < text.Length) spans.Add(new Span($"{passageId}-S{spans.Count}", start, text.Length));
        return spans;
    }

    public string Render()
    {
        var rendered = new System.Text.StringBuilder();
        foreach (var span in Spans)
            rendered.Append('[').Append(span.Id).Append("] ").Append(passage.Text.AsSpan(span.Start, span.End - span.Start)).Append('\n');
        return rendered.ToString();
    }

    public EvidencePassageReview Resolve(CitedEvidencePassage review)
    {
        if (!review.Reviewed || review.Findings is null) throw new FormatException("Passage review not confirmed.");
        var byId = Spans.ToDictionary(s => s.Id, StringComparer.Ordinal);
        var findings = review.Findings.Select(f =>
        {
            // Citing one span as both first and last is allowed.
            if (f.FirstSpan is null || f.LastSpan is null || !byId.TryGetValue(f.FirstSpan, out var first) ||
                !byId.TryGetValue(f.LastSpan, out var last) || first.Start > last.Start)
                throw new FormatException("The finding cites unknown, reversed or foreign source spans.");
            // The finding keeps first.Start as its offset into the passage.
            return new EvidenceFinding(f.Proposition, passage.Text[first.Start..last.End], f.Stance, f.EventDate, first.Start);
        }).ToArray();
        return new EvidencePassageReview(review.PassageId, true, findings);
    }
}

public sealed record EvidenceStatementRelations(
    [property: JsonRequired] IReadOnlyList<EvidenceStatementRelation> Items);

namespace SydeTor.Coding.History;

/// <summary>
/// Searches saved sessions: a session matches when every term of the query appears (ignoring case) in its title,
/// its requests or, when asked, its replies. A term is a word, or a phrase in double quotes.
/// </summary>
public static class ConversationSearch
{
    private const int PreviewLength = 160;

    /// <summary>The terms of <paramref name="query"/>: quoted phrases whole, other words one by one.</summary>
    public static IReadOnlyList<string> Terms(string? query)
    {
        var terms = new List<string>();
        var parts = (query ?? "").Split('"');
        for (var i = 0; i < parts.Length; i++)
        {
            // Odd parts sit between quotes; an unclosed quote's tail reads as words.
            if (i % 2 == 1 && i < parts.Length - 1)
            {
                if (parts[i].Trim() is { Length: > 0 } phrase) terms.Add(phrase);
            }
            else
            {
                terms.AddRange(parts[i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        return terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The matching sessions, most recently active first, at most <paramref name="limit"/>. An empty query
    /// matches every session in the project filter.
    /// </summary>
    public static IReadOnlyList<HistorySearchResult> Search(
        IEnumerable<HistorySessionDocument> sessions, HistorySearchOptions options, int limit = int.MaxValue)
    {
        var terms = Terms(options.Query);
        var results = new List<HistorySearchResult>();
        foreach (var session in sessions.OrderByDescending(s => s.LastActivityUtc))
        {
            if (results.Count >= limit) break;
            if (options.Project is { } project && !string.Equals(session.Project, project, StringComparison.Ordinal)) continue;
            if (terms.Count == 0)
            {
                results.Add(new HistorySearchResult(session, session.Title, null));
                continue;
            }

            var texts = new List<(HistoryMatchField Field, string Text, Guid? Turn)> { (HistoryMatchField.Title, session.Title, null) };
            foreach (var turn in session.Turns)
            {
                texts.Add((HistoryMatchField.Request, turn.UserText, turn.Id));
                if (options.IncludeResponses && turn.AssistantText is { } reply) texts.Add((HistoryMatchField.Response, reply, turn.Id));
            }

            // Every term must appear somewhere in the session.
            if (!terms.All(term => texts.Any(t => Contains(t.Text, term)))) continue;
            var first = texts.First(t => terms.Any(term => Contains(t.Text, term)));
            var matchingTurns = session.Turns.Count(turn => terms.Any(term =>
                Contains(turn.UserText, term) || options.IncludeResponses && Contains(turn.AssistantText, term)));
            results.Add(new HistorySearchResult(session, Preview(first.Text, terms), first.Turn)
            {
                Field = first.Field,
                MatchingTurns = matchingTurns,
            });
        }

        return results;
    }

    private static bool Contains(string? text, string term) =>
        text is not null && text.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>The text around the first term found, on one line, at most <see cref="PreviewLength"/> characters.</summary>
    private static string Preview(string text, IReadOnlyList<string> terms)
    {
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length <= PreviewLength) return line;
        var at = terms.Select(term => line.IndexOf(term, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        var start = Math.Clamp(at - PreviewLength / 3, 0, line.Length - PreviewLength);
        return (start > 0 ? "…" : "") + line.Substring(start, PreviewLength).Trim() + (start + PreviewLength < line.Length ? "…" : "");
    }
}

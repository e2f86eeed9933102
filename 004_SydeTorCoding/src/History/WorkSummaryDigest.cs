using System.Text;

namespace SydeTor.Coding.History;

/// <summary>
/// The plain account of a period's work: each project's sessions with the requests made in the period, built from
/// saved history without a model.
/// </summary>
public sealed record WorkSummaryDigest(string Text, int SessionCount, int TurnCount, IReadOnlyList<string> Projects)
{
    private const int RequestsPerSession = 5;
    private const int RequestLength = 200;

    /// <summary>Whether no session had a request in the period.</summary>
    public bool IsEmpty => SessionCount == 0;

    /// <summary>The sessions of <paramref name="documents"/> with requests made in <paramref name="period"/>.</summary>
    public static WorkSummaryDigest Build(IReadOnlyList<HistorySessionDocument> documents, SummaryPeriod period)
    {
        var active = documents
            .Select(d => (Session: d, Turns: d.Turns.Where(t => period.Contains(t.CreatedUtc)).OrderBy(t => t.CreatedUtc).ToList()))
            .Where(s => s.Turns.Count > 0)
            .OrderBy(s => s.Turns[0].CreatedUtc)
            .ToList();
        var projects = active.Select(s => HistoryProjects.Name(s.Session.Project)).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        var text = new StringBuilder();
        foreach (var project in active.GroupBy(s => s.Session.Project, StringComparer.Ordinal))
        {
            text.AppendLine($"## {HistoryProjects.Name(project.Key)}");
            foreach (var (session, turns) in project)
            {
                text.AppendLine($"- {session.Title} ({turns.Count} {(turns.Count == 1 ? "request" : "requests")}, {turns[0].CreatedUtc.ToLocalTime():yyyy-MM-dd})");
                foreach (var turn in turns.Where(t => !t.IsContinuation).Take(RequestsPerSession))
                    text.AppendLine($"  - {Shorten(turn.UserText)}");
            }
            text.AppendLine();
        }
        return new WorkSummaryDigest(text.ToString().TrimEnd(), active.Count, active.Sum(s => s.Turns.Count), projects);
    }

    private static string Shorten(string text)
    {
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= RequestLength ? line : line[..RequestLength] + "…";
    }
}

namespace SydeTor.Coding.History;

/// <summary>One saved session as history search sees it: its title, project folder, times and turns.</summary>
public sealed record HistorySessionDocument(
    string Id, string Title, string Project, DateTime CreatedUtc, DateTime LastActivityUtc, IReadOnlyList<HistoryTurn> Turns)
{
    /// <summary>The lane the session is on, when known.</summary>
    public string? Lane { get; init; }
}

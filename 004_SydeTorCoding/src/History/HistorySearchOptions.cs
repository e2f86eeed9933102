namespace SydeTor.Coding.History;

/// <summary>What to search for: the query, whether replies count, and an optional project folder.</summary>
public sealed record HistorySearchOptions(string Query)
{
    /// <summary>Whether assistant replies are searched as well as titles and requests.</summary>
    public bool IncludeResponses { get; init; }

    /// <summary>Only sessions of this project folder, when set.</summary>
    public string? Project { get; init; }
}

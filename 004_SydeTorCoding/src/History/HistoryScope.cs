namespace SydeTor.Coding.History;

/// <summary>Which saved sessions history loads: their project folders and an activity window.</summary>
public sealed record HistoryScope
{
    /// <summary>Every saved session but temporary ones.</summary>
    public static HistoryScope Everything { get; } = new();

    /// <summary>Project folders to include; null for all.</summary>
    public IReadOnlyList<string>? Roots { get; init; }

    /// <summary>Only sessions active at or after this time, when set.</summary>
    public DateTime? FromUtc { get; init; }

    /// <summary>Only sessions created before this time, when set.</summary>
    public DateTime? ToUtc { get; init; }

    /// <summary>Whether sessions started by agents (forks with a parent) are included.</summary>
    public bool IncludeAgentSessions { get; init; } = true;

    /// <summary>Whether temporary sessions are left out.</summary>
    public bool ExcludeTemporary { get; init; } = true;

    /// <summary>Whether a session of <paramref name="root"/> with these times falls in the scope.</summary>
    public bool Covers(string root, DateTime createdUtc, DateTime lastActivityUtc) =>
        (Roots is null || Roots.Any(r => string.Equals(Path.TrimEndingDirectorySeparator(r), Path.TrimEndingDirectorySeparator(root), StringComparison.Ordinal)))
        && (FromUtc is null || lastActivityUtc >= FromUtc)
        && (ToUtc is null || createdUtc < ToUtc);
}

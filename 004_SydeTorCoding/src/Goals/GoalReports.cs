namespace SydeTor.Coding.Goals;

/// <summary>Something the owner asked for that the goal held or could not do.</summary>
/// <param name="Request">What is awaiting an answer.</param>
/// <param name="Reason">Why it is held.</param>
public sealed record GoalHeldItem(string Request, string Reason)
{
    /// <summary>What the owner needs to provide.</summary>
    public string? Unblock { get; init; }
}

/// <summary>A day's report as the working goal writes it.</summary>
/// <param name="Day">The UTC day.</param>
/// <param name="Headline">A one-line headline.</param>
public sealed record GoalReportDraft(DateOnly Day, string Headline)
{
    /// <summary>What moved the goal forward that day.</summary>
    public string? Achieved { get; init; }
    /// <summary>Numbers measured, by name.</summary>
    public IReadOnlyDictionary<string, string>? Metrics { get; init; }
    /// <summary>What was held.</summary>
    public IReadOnlyList<GoalHeldItem>? Held { get; init; }
    /// <summary>Next steps.</summary>
    public IReadOnlyList<string>? NextActions { get; init; }
    /// <summary>The results recorded that day.</summary>
    public IReadOnlyList<string>? ResultIds { get; init; }
    /// <summary>Supplementary fields, as a JSON object.</summary>
    public string? Evidence { get; init; }
}

/// <summary>A goal's report for one UTC day.</summary>
/// <param name="Id">Its id; the same for every revision of the day.</param>
/// <param name="GoalId">The goal.</param>
/// <param name="Day">The UTC day.</param>
/// <param name="Headline">A one-line headline.</param>
/// <param name="Sequence">The order it was last written in, across the goal's reports.</param>
/// <param name="RecordedUtc">When it was last written.</param>
/// <param name="Revision">Raised by every rewrite, from 1.</param>
public sealed record GoalReport(Guid Id, Guid GoalId, DateOnly Day, string Headline, long Sequence, DateTimeOffset RecordedUtc, long Revision)
{
    /// <summary>What moved the goal forward that day.</summary>
    public string? Achieved { get; init; }
    /// <summary>Numbers measured, by name.</summary>
    public IReadOnlyDictionary<string, string> Metrics { get; init; } = new Dictionary<string, string>();
    /// <summary>What was held.</summary>
    public IReadOnlyList<GoalHeldItem> Held { get; init; } = [];
    /// <summary>Next steps.</summary>
    public IReadOnlyList<string> NextActions { get; init; } = [];
    /// <summary>The results recorded that day.</summary>
    public IReadOnlyList<string> ResultIds { get; init; } = [];
    /// <summary>Supplementary fields, as a JSON object.</summary>
    public string? Evidence { get; init; }
}

/// <summary>One page of a goal's reports, newest day first.</summary>
public sealed record GoalReportPage(IReadOnlyList<GoalReport> Reports, int Total, int Offset, bool HasMore);

/// <summary>The daily reports that goals wrote for their owners.</summary>
public interface IGoalReportLedger
{
    /// <summary>Writes the day's report, replacing an earlier one whole; only the goal's current worker may.</summary>
    Task<GoalReport> RecordAsync(Guid goalId, string conversationId, string leaseToken, GoalReportDraft draft, CancellationToken ct = default);

    /// <summary>The goal's reports after <paramref name="offset"/>, newest day first.</summary>
    Task<GoalReportPage> ListAsync(Guid goalId, int offset = 0, int take = 30, CancellationToken ct = default);
}

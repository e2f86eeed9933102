using ModelContextProtocol.Server;

namespace MileVan.Hosting.Goals;

/// <summary>record type representing the deferred-item shape on save.</summary>
public sealed record GoalHeldInput(string Request, string Reason, string? Unblock = null)
{
    /// <summary>A short summary of what is awaiting an answer.</summary>
    public string Request { get; init; } = Request;
    /// <summary>Why the work is awaiting a decision.</summary>
    public string Reason { get; init; } = Reason;
    /// <summary>What the operator needs to provide.</summary>
    public string? Unblock { get; init; } = Unblock;
}

/// <summary>record type representing the full goal-day report payload.</summary>
public sealed record GoalReportInput(
    string Headline,
    string? Day = null,
    string? Achieved = null,
    GoalMetricInput[]? Metrics = null,
    GoalHeldInput[]? Held = null,
    string[]? NextActions = null,
    string[]? ResultIds = null,
    string? Evidence = null)
{
    /// <summary>Headline summary, one line.</summary>
    public string Headline { get; init; } = Headline;
    /// <summary>ISO date or numeric day index.</summary>
    public string? Day { get; init; } = Day;
    /// <summary>Markdown or prose; the day's deliverable, in a sentence or two.</summary>
    public string? Achieved { get; init; } = Achieved;
    /// <summary>Typed metric rows.</summary>
    public GoalMetricInput[]? Metrics { get; init; } = Metrics;
    /// <summary>Held / awaiting-operator items.</summary>
    public GoalHeldInput[]? Held { get; init; } = Held;
    /// <summary>Concise next-step prose.</summary>
    public string[]? NextActions { get; init; } = NextActions;
    /// <summary>Result ids of supporting evidence reports.</summary>
    public string[]? ResultIds { get; init; } = ResultIds;
    /// <summary>JSON object payload of supplementary fields.</summary>
    public string? Evidence { get; init; } = Evidence;
}

/// <summary>record type representing the paging input for goal-report listings.</summary>
public sealed record GoalReportsListInput(int Offset = 0, int Take = 30)
{
    /// <summary>Number of rows to skip.</summary>
    public int Offset { get; init; } = Offset;
    /// <summary>Number of rows to return.</summary>
    public int Take { get; init; } = Take;
}

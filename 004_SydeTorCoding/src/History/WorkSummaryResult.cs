namespace SydeTor.Coding.History;

/// <summary>What to summarize: a period, one project folder or all (null), and the lane asked to write it.</summary>
public sealed record WorkSummaryRequest(SummaryPeriod Period, string? Project, string? Lane);

/// <summary>
/// A written summary of a period's work with its counts. <see cref="ModelWritten"/> tells a model's summary (by
/// <see cref="Lane"/>) from the plain activity digest; <see cref="Message"/> explains a fallback.
/// </summary>
public sealed record WorkSummaryResult(
    bool Completed,
    string? Message,
    string Summary,
    string PeriodLabel,
    DateTime SinceUtc,
    DateTime UntilUtc,
    int SessionCount,
    int TurnCount,
    IReadOnlyList<string> Projects,
    string? Lane = null,
    bool ModelWritten = false);

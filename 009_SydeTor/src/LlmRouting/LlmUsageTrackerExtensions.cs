using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

public static class LlmUsageTrackerExtensions
{
    /// <summary>The usage totals of <paramref name="range"/>, read while the caller waits.</summary>
    public static LlmCostSummary Summarize(this ILlmUsageTracker tracker, TimeRange range) =>
        tracker.GetCostSummaryAsync(startDate: range.Start, endDate: range.End).GetAwaiter().GetResult();
}

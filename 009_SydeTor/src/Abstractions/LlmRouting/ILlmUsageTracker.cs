namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The ledger of provider calls: tokens and estimated cost.</summary>
public interface ILlmUsageTracker
{
    /// <summary>Records one call.</summary>
    Task TrackUsageAsync(LlmUsageRecord record);

    /// <summary>The latest calls, newest first, optionally of one function type.</summary>
    Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100);

    /// <summary>Totals over a period, optionally of one function type.</summary>
    Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null);

    /// <summary>Totals per function or per model over the last <paramref name="period"/>.</summary>
    Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function");

    /// <summary>Totals per function or per model between two dates.</summary>
    Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function");
}

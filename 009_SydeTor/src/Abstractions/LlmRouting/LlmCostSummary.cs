namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Usage totals over a period.</summary>
public sealed class LlmCostSummary
{
    /// <summary>Estimated cost in US dollars.</summary>
    public decimal TotalCost { get; set; }

    /// <summary>Calls counted.</summary>
    public int TotalRequests { get; set; }

    /// <summary>Tokens counted.</summary>
    public int TotalTokens { get; set; }

    /// <summary>Start of the period.</summary>
    public DateTime StartDate { get; set; }

    /// <summary>End of the period.</summary>
    public DateTime EndDate { get; set; }

    /// <summary>Cost per function type.</summary>
    public Dictionary<string, decimal> CostByFunction { get; set; } = new();

    /// <summary>Calls per function type.</summary>
    public Dictionary<string, int> RequestsByFunction { get; set; } = new();

    /// <summary>Cost per model.</summary>
    public Dictionary<string, decimal> CostByModel { get; set; } = new();

    /// <summary>Tokens per model.</summary>
    public Dictionary<string, int> TokensByModel { get; set; } = new();
}

/// <summary>Usage totals of one function type or model over a period.</summary>
public sealed class LlmCostBreakdown
{
    /// <summary>The function type or model.</summary>
    public string? Category { get; set; }

    /// <summary>Estimated cost in US dollars.</summary>
    public decimal TotalCost { get; set; }

    /// <summary>Calls counted.</summary>
    public int RequestCount { get; set; }

    /// <summary>Tokens counted.</summary>
    public int TotalTokens { get; set; }

    /// <summary>Mean cost per call.</summary>
    public decimal AverageCostPerRequest { get; set; }

    /// <summary>Mean tokens per call.</summary>
    public decimal AverageTokensPerRequest { get; set; }

    /// <summary>Start of the period.</summary>
    public DateTime PeriodStart { get; set; }

    /// <summary>End of the period.</summary>
    public DateTime PeriodEnd { get; set; }
}

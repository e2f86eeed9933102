namespace SydeTor.Abstractions.Budgets;

/// <summary>What a finished model request reported; a null cost is accounted at the request's ceiling.</summary>
public sealed record TaskModelUsage(decimal? CostUsd);

namespace SydeTor.Abstractions.Budgets;

/// <summary>A charge whose cost is not known, shown so the person can account it at its ceiling.</summary>
public sealed record TaskBudgetLiability(
    Guid Attempt,
    string SourceTaskId,
    string Provider,
    string Model,
    decimal CeilingUsd,
    string Basis,
    string? MissingEvidence);

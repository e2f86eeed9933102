namespace SydeTor.Abstractions.Budgets;

/// <summary>One admitted model request, charged to the budget of <paramref name="RootTaskId"/>.</summary>
public sealed record TaskModelCharge(string RootTaskId, string TaskId, Guid Attempt, TaskModelQuote Quote);

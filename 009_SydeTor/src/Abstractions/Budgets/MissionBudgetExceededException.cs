namespace SydeTor.Abstractions.Budgets;

/// <summary>A model request was held back because its task's provider budget cannot cover it.</summary>
public sealed class MissionBudgetExceededException(string message) : Exception(message);

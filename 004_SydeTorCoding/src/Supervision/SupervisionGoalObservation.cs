namespace SydeTor.Coding.Supervision;

/// <summary>What supervision last saw of one adopted goal.</summary>
public sealed record SupervisionGoalObservation(Guid GoalId, string State, string Plan, DateTimeOffset ObservedAt);

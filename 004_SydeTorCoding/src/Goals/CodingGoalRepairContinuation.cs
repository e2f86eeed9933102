namespace SydeTor.Coding.Goals;

/// <summary>Marks a goal that resumed after a verified harness repair.</summary>
/// <param name="RepairItemId">The self-improvement item that carried the repair.</param>
/// <param name="GoalVersion">The version the resume wrote.</param>
/// <param name="IntentDigest">The goal's work intent at the resume.</param>
public sealed record CodingGoalRepairContinuation(string RepairItemId, long GoalVersion, string IntentDigest);

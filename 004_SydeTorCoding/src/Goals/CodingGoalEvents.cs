using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Goals;

/// <summary>The goal's saved state changed during a goal turn.</summary>
public sealed record CodingGoalChanged(string TurnId, ContinualObjectiveSnapshot Goal) : TurnEvent(TurnId);

/// <summary>
/// The goal's turn gave the runtime back (for instance so saved settings can be applied); the
/// goal continues from <see cref="Goal"/>.
/// </summary>
public sealed record CodingGoalRuntimeYielded(string TurnId, ContinualObjectiveSnapshot Goal) : TurnEvent(TurnId);

/// <summary>A step of recovering an interrupted goal, described for the user.</summary>
public sealed record CodingGoalRecoveryProgress(string TurnId, Guid GoalId, string Summary) : TurnEvent(TurnId);

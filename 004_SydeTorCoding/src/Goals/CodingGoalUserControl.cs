using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>The last control the user applied to a goal, as saved in its payload.</summary>
/// <param name="GoalId">The goal.</param>
/// <param name="Control">The control.</param>
/// <param name="AtUtc">When it was applied.</param>
/// <param name="GoalVersion">The version the control wrote.</param>
/// <param name="PreviousStatus">The status before it.</param>
/// <param name="ResultingStatus">The status it left.</param>
public sealed record CodingGoalUserControl(
    Guid GoalId,
    CodingGoalControl Control,
    DateTimeOffset AtUtc,
    long GoalVersion,
    ContinualObjectiveStatus PreviousStatus,
    ContinualObjectiveStatus ResultingStatus);

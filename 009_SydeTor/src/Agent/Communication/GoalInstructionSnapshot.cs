namespace SydeTor.Agent.Communication;

/// <summary>One source of a goal's instructions: its objective or a message that instructs it, in authority order.</summary>
/// <param name="Id"><c>objective</c> for the goal's objective, else the message id.</param>
/// <param name="Order">Its place in authority order, from 0.</param>
/// <param name="CreatedUtc">When it was given.</param>
/// <param name="Sha256">The SHA-256 (lowercase hex) of its text.</param>
public sealed record GoalInstructionSource(string Id, int Order, DateTimeOffset CreatedUtc, string Sha256);

/// <summary>Every instruction source of one goal, oldest first.</summary>
/// <param name="GoalId">The goal.</param>
/// <param name="Sources">Its sources.</param>
public sealed record GoalInstructionSnapshot(Guid GoalId, IReadOnlyList<GoalInstructionSource> Sources);

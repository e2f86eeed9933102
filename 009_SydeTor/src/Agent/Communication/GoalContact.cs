namespace SydeTor.Agent.Communication;

/// <summary>A goal as an inbox contact: its name, handle and the conversation it works in.</summary>
/// <param name="GoalId">The goal's immutable id.</param>
/// <param name="ConversationId">The conversation the goal works in.</param>
/// <param name="Name">The name shown for it.</param>
/// <param name="Handle">The short handle companions address it by.</param>
/// <param name="Revision">Incremented by every rename; 0 until the user first names it.</param>
public sealed record GoalContact(Guid GoalId, string ConversationId, string Name, string Handle, long Revision);

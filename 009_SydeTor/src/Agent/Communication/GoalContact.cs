using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Communication;

/// <summary>A goal as an inbox contact: its name, handle and the conversation it works in.</summary>
/// <param name="GoalId">The goal's immutable id.</param>
/// <param name="ConversationId">The conversation the goal works in.</param>
/// <param name="Name">The name shown for it.</param>
/// <param name="Handle">The short handle companions address it by.</param>
/// <param name="Revision">Incremented by every rename; 0 until the user first names it.</param>
public sealed record GoalContact(Guid GoalId, string ConversationId, string Name, string Handle, long Revision)
{
    /// <summary>Where the goal's work stands.</summary>
    public ContinualObjectiveStatus Status { get; init; }

    /// <summary>Why its work is held, when it is.</summary>
    public string? StatusDetail { get; init; }

    /// <summary>The last blocker or failure the goal recorded.</summary>
    public string? Blocker { get; init; }

    /// <summary>Whether the goal has ended, so it takes no new messages.</summary>
    public bool IsClosed => ContinualObjectiveStateMachine.IsTerminal(Status);
}

namespace SydeTor.Agent.Runtime;

/// <summary>What the tools of the running turn may know about it.</summary>
public sealed record CurrentTurnContext
{
    public required string ConversationId { get; init; }

    /// <summary>The checkout the turn works in, when it has one.</summary>
    public string? WorkspaceRoot { get; init; }

    /// <summary>No person is watching: a scheduled run or a goal worker.</summary>
    public bool IsUnattended { get; init; }

    /// <summary>The person started this turn's communication themselves.</summary>
    public bool CommunicationScopeUserInitiated { get; init; }

    /// <summary>Whether the context engine serves this turn; null leaves it to the settings.</summary>
    public bool? ContextEngineEnabled { get; init; }

    /// <summary>The goal this turn works for, when a goal worker runs it.</summary>
    public Guid? GoalMessageGoalId { get; init; }

    /// <summary>The lease the goal worker holds, proving it is the live worker.</summary>
    public string? GoalMessageLeaseToken { get; init; }

    /// <summary>The connected accounts the turn may read from; null allows all.</summary>
    public IReadOnlyCollection<Guid>? AllowedSourceAccountIds { get; init; }

    /// <summary>State that lives as long as this turn's tool calls.</summary>
    public CurrentTurnToolAccessState ToolAccessState { get; init; } = new();
}

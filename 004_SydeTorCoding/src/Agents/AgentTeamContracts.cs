namespace SydeTor.Coding.Agents;

/// <summary>
/// What a conversation asks for when it starts an agent: the task, and optionally a role, a
/// title, a lane or model, worktree isolation, and whether it is independent follow-up work.
/// </summary>
public sealed record AgentSpawnRequest
{
    public required string Task { get; init; }

    /// <summary>Name of an agent role (agents/&lt;name&gt;.md), or null.</summary>
    public string? Agent { get; init; }

    public string? Title { get; init; }

    public string? Lane { get; init; }

    public string? Model { get; init; }

    /// <summary><see cref="AgentIsolation.Worktree"/> to work in a git worktree of its own; null uses the role's.</summary>
    public string? Isolation { get; init; }

    /// <summary>Follow-up work whose result is not handed back to the parent.</summary>
    public bool Independent { get; init; }
}

/// <summary>How one agent turn the host ran ended.</summary>
public sealed record AgentTurnOutcome(
    bool Completed,
    bool Cancelled,
    string? Error = null,
    string? FinalText = null,
    int ToolCalls = 0,
    bool MoreQueued = false);

/// <summary>Whether an agent was forgotten, and what became of its worktree.</summary>
public sealed record AgentForgetResult(bool Forgotten, AgentWorktreeCleanup? Cleanup);

/// <summary>What the host is asked to create for a new agent.</summary>
public sealed record AgentConversationRequest(
    string ParentConversationId,
    string Title,
    string? Lane,
    string? Model,
    string? Isolation = null)
{
    /// <summary>Directory the agent starts in, when not the repository root.</summary>
    public string? WorkingDirectory { get; init; }

    public string? ReasoningEffort { get; init; }

    /// <summary>Commit or branch an isolated worktree starts from; null means the parent's HEAD.</summary>
    public string? BaseRef { get; init; }
}

/// <summary>The conversation the host created for an agent, and its worktree when isolated.</summary>
public sealed record AgentConversation(string Id, AgentWorktree? Worktree = null)
{
    public IReadOnlyList<string> AllowedTools { get; init; } = [];
}

/// <summary>An agent role read from agents/&lt;name&gt;.md: its instructions and defaults.</summary>
public sealed record AgentDefinition(string Name, string Instructions)
{
    public string? Description { get; init; }

    public string? Lane { get; init; }

    public string? Model { get; init; }

    public string? Isolation { get; init; }

    /// <summary>Tool ids the role is limited to; empty means no limit.</summary>
    public IReadOnlyList<string> Tools { get; init; } = [];
}

/// <summary>Where agent roles come from while a workspace is open.</summary>
public interface IAgentDefinitionSource
{
    Task<AgentDefinition?> FindAsync(string conversationId, string name, CancellationToken ct);

    Task<IReadOnlyList<AgentDefinition>> ListAsync(string conversationId, CancellationToken ct);
}

/// <summary>The shared store of agent records.</summary>
public interface IAgentTeamStore
{
    Task<IReadOnlyList<AgentRecord>> LoadAsync(CancellationToken ct);

    Task SaveAsync(AgentRecord record, CancellationToken ct);

    Task DeleteAsync(string agentId, CancellationToken ct);
}

/// <summary>
/// A workspace's execution of agent turns, attached to the team while the workspace is open.
/// </summary>
public interface IAgentTeamHost
{
    /// <summary>Creates the agent's conversation under its parent (and its worktree when isolated).</summary>
    Task<AgentConversation> CreateAgentConversationAsync(AgentConversationRequest request, CancellationToken ct);

    /// <summary>Starts a turn, or queues the message on a running one; false when it could not.</summary>
    Task<bool> StartTurnAsync(string conversationId, string message, string? lane, string? model, CancellationToken ct);

    /// <summary>Cancels the conversation's running turn, if any.</summary>
    void Cancel(string conversationId);

    /// <summary>True while the conversation runs or has queued turns.</summary>
    bool IsBusy(string conversationId);

    /// <summary>Sends a message to a conversation as a new turn; false when it did not take it.</summary>
    Task<bool> DeliverAsync(string conversationId, string message, CancellationToken ct);
}

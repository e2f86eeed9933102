namespace SydeTor.Coding.Agents;

/// <summary>Where an agent is in its life. Idle, Failed, Cancelled and Interrupted are terminal.</summary>
public enum AgentState
{
    Queued = 0,
    Running = 1,
    Idle = 2,
    Failed = 3,
    Cancelled = 4,
    Interrupted = 5,

    /// <summary>The name some callers give <see cref="Cancelled"/>.</summary>
    Canceled = Cancelled,

    /// <summary>The name some views give <see cref="Idle"/>: its last turn finished.</summary>
    Completed = Idle,

    /// <summary>The name some views give <see cref="Running"/>.</summary>
    Working = Running,

    /// <summary>The name some views give <see cref="Queued"/>: waiting to start.</summary>
    Waiting = Queued,
}

/// <summary>
/// One agent as the team stores it: its conversation id, the conversation that started it, its
/// task and lane, where it is in its life and what it reported. Shared by every window through the
/// store; <see cref="Owner"/> names the team instance that may act on it.
/// </summary>
public sealed record AgentRecord
{
    /// <summary>The agent's own conversation id.</summary>
    public required string Id { get; init; }

    /// <summary>The conversation that started it (a session or another agent).</summary>
    public required string ParentId { get; init; }

    /// <summary>The top-level session the agent tree hangs under.</summary>
    public required string RootId { get; init; }

    /// <summary>1 for an agent started by a session, 2 for one started by such an agent...</summary>
    public int Depth { get; init; }

    public required string Title { get; init; }

    public required string Task { get; init; }

    public string? Lane { get; init; }

    public string? Model { get; init; }

    /// <summary>Role name the agent was started with, or null.</summary>
    public string? Agent { get; init; }

    /// <summary>Tool ids the role limits the agent to; empty means no limit of its own.</summary>
    public IReadOnlyList<string> AllowedTools { get; init; } = [];

    /// <summary>Started for follow-up work: never handed back to, nor waited for by, its parent.</summary>
    public bool Independent { get; init; }

    public AgentState State { get; init; }

    /// <summary>Prompts waiting to be sent: the brief first, then queued messages.</summary>
    public IReadOnlyList<string> Pending { get; init; } = [];

    /// <summary>Owner token of the team instance (process and window) that runs the agent.</summary>
    public string? Owner { get; init; }

    /// <summary>The git worktree an isolated agent works in, or null.</summary>
    public AgentWorktree? Worktree { get; init; }

    /// <summary>What the agent is doing now, in a few words; only while it runs.</summary>
    public string? Activity { get; init; }

    public int ToolCalls { get; init; }

    /// <summary>The latest look at the agent's runtime its host reported, or null.</summary>
    public SydeTor.Abstractions.Agents.AgentRuntimeObservation? RuntimeStatus { get; init; }

    public int Turns { get; init; }

    /// <summary>The agent's last answer, bounded.</summary>
    public string? Result { get; init; }

    public string? Error { get; init; }

    /// <summary>True once the result reached the parent (by a wait, a status or a hand-back).</summary>
    public bool ResultDelivered { get; init; }

    /// <summary>The last hand-back of this agent's result to its parent, when one was attempted.</summary>
    public AgentHandoff? Handoff { get; init; }

    public DateTime CreatedUtc { get; init; }

    public DateTime UpdatedUtc { get; init; }

    public DateTime? StartedUtc { get; init; }

    public DateTime? FinishedUtc { get; init; }

    /// <summary>True when the agent has stopped working (Idle, Failed, Cancelled or Interrupted).</summary>
    public bool IsTerminal => State is AgentState.Idle or AgentState.Failed
        or AgentState.Cancelled or AgentState.Interrupted;
}

/// <summary>How the hand-back of an agent's result to its parent stands.</summary>
public enum AgentHandoffState
{
    Delivered = 0,
    Blocked = 1,
    Failed = 2,
    NeedsUserInput = 3
}

/// <summary>
/// The hand-back of an agent's result: its state, how many deliveries were tried, why the last
/// one did not land, and what needs the person's attention.
/// </summary>
public sealed record AgentHandoff(AgentHandoffState State, int Attempts, string? Reason = null, string? Attention = null);

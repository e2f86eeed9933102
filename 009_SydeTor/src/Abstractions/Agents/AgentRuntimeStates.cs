namespace SydeTor.Abstractions.Agents;

/// <summary>Whether a worker's runtime is present in this process.</summary>
public enum AgentPresence
{
    Absent,
    Live,
}

/// <summary>What a worker's runtime is doing.</summary>
public enum AgentActivity
{
    Unknown,
    Idle,
    Running,
    WaitingForModel,
    WaitingForTool,

    /// <summary>The name some views give <see cref="Running"/>.</summary>
    Active = Running,

    /// <summary>The name some views give <see cref="Running"/>.</summary>
    Working = Running,
}

/// <summary>Whether a worker's conversation can be taken up again.</summary>
public enum AgentResumability
{
    Unknown,
    Resumable,
}

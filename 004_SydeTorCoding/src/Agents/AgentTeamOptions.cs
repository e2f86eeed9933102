namespace SydeTor.Coding.Agents;

/// <summary>Limits of the agent team (Coding:Agents).</summary>
public sealed class AgentTeamOptions
{
    /// <summary>Whether conversations may start agents at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Agents of one window running at once; more starts queue.</summary>
    public int MaxRunning { get; set; } = 4;

    /// <summary>How deep agents may nest (an agent's agents are depth 2).</summary>
    public int MaxDepth { get; set; } = 2;

    /// <summary>Agents one session's tree may hold, finished ones included, until they are forgotten.</summary>
    public int MaxAgentsPerSession { get; set; } = 16;

    /// <summary>Longest a single agents.wait may block, in seconds.</summary>
    public int MaxWaitSeconds { get; set; } = 600;

    /// <summary>Longest result kept from an agent's final answer, in characters (at least 500).</summary>
    public int MaxResultCharacters { get; set; } = 20_000;
}

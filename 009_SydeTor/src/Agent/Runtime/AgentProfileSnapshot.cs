namespace SydeTor.Agent.Runtime;

/// <summary>The agent profile a conversation runs with: its prompt, tools and limits.</summary>
public sealed record AgentProfileSnapshot
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string SystemPrompt { get; init; }

    /// <summary>The tools the profile enables; empty enables every catalog tool.</summary>
    public IReadOnlyList<string> EnabledToolIds { get; init; } = [];

    /// <summary>The most model rounds a turn may take.</summary>
    public int MaxIterations { get; init; }

    /// <summary>The longest a turn may run.</summary>
    public TimeSpan HardTimeout { get; init; }
}

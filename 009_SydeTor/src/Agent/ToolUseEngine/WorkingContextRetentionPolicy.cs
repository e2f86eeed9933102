namespace SydeTor.Agent.ToolUseEngine;

/// <summary>How long and how large a saved working context may be; a new <see cref="Version"/> retires older checkpoints.</summary>
public sealed record WorkingContextRetentionPolicy
{
    public int Version { get; init; } = 1;
    public TimeSpan Lifetime { get; init; } = TimeSpan.FromHours(24);

    /// <summary>The largest serialized checkpoint, in characters.</summary>
    public int MaximumPayloadCharacters { get; init; } = 4_000_000;
}

namespace SydeTor.Agent.Runtime;

/// <summary>
/// The identity of one turn's tool access: per-turn tool records are keyed on it and released with
/// it, so nothing read in one turn counts in another.
/// </summary>
public sealed class CurrentTurnToolAccessState
{
    /// <summary>When the turn's tool access began.</summary>
    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
}

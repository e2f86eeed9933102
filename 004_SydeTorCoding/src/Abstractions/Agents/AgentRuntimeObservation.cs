using SydeTor.Coding.Agents;

namespace SydeTor.Abstractions.Agents;

/// <summary>
/// One look at a worker's runtime: its order among looks, when it was taken, whether the runtime is
/// there and what it does, whether it can resume, how many answers or approvals it waits for (and
/// what, in words), who reported it and when the worker was last active.
/// </summary>
public sealed record AgentRuntimeObservation(
    long Sequence,
    DateTime ObservedUtc,
    AgentPresence Presence,
    AgentActivity Activity,
    AgentResumability Resumability,
    int NeedsInputCount,
    string? Waiting,
    string Source,
    DateTime LastActivityUtc)
{
    /// <summary>The model routes seen carrying the worker's turns.</summary>
    public IReadOnlyList<AgentModelRoute> ModelRoutes { get; init; } = [];

    /// <summary>What the worker waits for from the person, in words; null while it needs no input.</summary>
    public string? NeedsInputReason => NeedsInputCount > 0 ? Waiting ?? $"{NeedsInputCount} answer(s) or approval(s) pending." : null;

    /// <summary>What the worker is doing, in a few words: waiting for the person, gone, or its activity.</summary>
    public string Label =>
        NeedsInputCount > 0 ? "Needs your input"
        : Presence == AgentPresence.Absent ? (Resumability == AgentResumability.Resumable ? "Not running (can resume)" : "Not running")
        : Activity switch
        {
            AgentActivity.Running => "Working",
            AgentActivity.WaitingForModel => "Waiting for the model",
            AgentActivity.WaitingForTool => "Running a tool",
            AgentActivity.Idle => "Idle",
            _ => "Status unknown",
        };
}

using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>A repeatable failure that stops a goal, with the evidence that names it.</summary>
/// <param name="GoalId">The blocked goal.</param>
/// <param name="WorkIntentDigest">The goal's work intent when it was blocked (<see cref="GoalRepairLink.Intent"/>).</param>
/// <param name="Kind">What kind of failure it is.</param>
/// <param name="Component">The harness part that failed.</param>
/// <param name="EvidenceId">The receipt evidence that shows it.</param>
/// <param name="ToolCallIds">The failing tool calls, in order.</param>
/// <param name="Repairable">Whether a harness repair can remove it.</param>
public sealed record CodingBlocker(
    Guid GoalId,
    string WorkIntentDigest,
    string Kind,
    string Component,
    string EvidenceId,
    IReadOnlyList<string> ToolCallIds,
    bool Repairable)
{
    /// <summary>The verification candidate that parking the goal cleared.</summary>
    public ContinualVerificationCandidate? RetiredVerificationCandidate { get; init; }
}

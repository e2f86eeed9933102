using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>A goal paused because its host exited, saved so that the next host can resume it.</summary>
/// <param name="Host">The host exit that paused it.</param>
/// <param name="SuspendedVersion">The version the pause wrote.</param>
/// <param name="WorkIntentDigest">The goal's work intent at the pause.</param>
/// <param name="PreviousStatus">Its status before the pause.</param>
public sealed record CodingGoalHostSuspension(
    CodingGoalHostExit Host,
    long SuspendedVersion,
    string WorkIntentDigest,
    ContinualObjectiveStatus PreviousStatus)
{
    /// <summary>Whether <see cref="OriginalExecutorPayloadJson"/> holds the payload before the pause.</summary>
    public bool OriginalPayloadCaptured { get; init; }

    /// <summary>The payload before the pause, restored verbatim on resume.</summary>
    public string? OriginalExecutorPayloadJson { get; init; }
}

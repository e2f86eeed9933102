using SydeTor.Agent;

namespace SydeTor.Abstractions.Computer;

/// <summary>
/// The outcome of a batch: how many actions completed, the capture after them (null when none was
/// taken) and the reason it stopped.
/// </summary>
public sealed record ComputerActionResult(
    bool Succeeded,
    int CompletedActions,
    ComputerObservation? Observation,
    string? Error = null) : IToolDispatchEvidence
{
    /// <summary>The observation the batch was aimed at.</summary>
    public string? BeforeObservationId { get; init; }

    /// <summary>An action may have acted before the failure, so the surface state is unknown.</summary>
    public bool OutcomeUncertain { get; init; }

    /// <summary>The batch was held before any input reached the surface.</summary>
    public bool NoPhysicalAction { get; init; }
}

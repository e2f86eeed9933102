using System.Text.Json;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Files;

namespace SydeTor.Coding.Goals;

/// <summary>What a coding goal keeps in its executor payload.</summary>
/// <param name="Attachments">The files attached to the goal.</param>
/// <param name="RepositoryRoot">The repository it works in.</param>
public sealed record CodingGoalPayload(IReadOnlyList<CodingAttachment> Attachments, string? RepositoryRoot)
{
    /// <summary>Earlier wordings of the objective.</summary>
    public IReadOnlyList<AgentInstructionRevision> InstructionHistory { get; init; } = [];

    /// <summary>The goal's email waits.</summary>
    public IReadOnlyList<CodingGoalEmailWait> EmailWaits { get; init; } = [];

    /// <summary>Whether the goal is parked until an email arrives.</summary>
    public bool EmailWaitParked { get; init; }

    /// <summary>Whether an email notice woke the goal and awaits its worker.</summary>
    public bool EmailWakePending { get; init; }

    /// <summary>Set while the goal is paused for its host's exit.</summary>
    public CodingGoalHostSuspension? HostSuspension { get; init; }

    /// <summary>A repairable blocker that parked the goal.</summary>
    public CodingBlocker? RepairBlocker { get; init; }

    /// <summary>Set once the goal resumed after a verified repair.</summary>
    public CodingGoalRepairContinuation? RepairContinuation { get; init; }

    /// <summary>The user's last control.</summary>
    public CodingGoalUserControl? LastUserControl { get; init; }

    /// <summary>Whether only local inference may work on or verify the goal.</summary>
    public bool LocalInferenceOnly { get; init; }

    /// <summary>When the user last changed the objective.</summary>
    public DateTimeOffset? AuthorityUpdatedAtUtc { get; init; }

    /// <summary>The attempt count at the user's last edit or control; repair observations count after it.</summary>
    public int? RepairObservationAfterAttempt { get; init; }

    /// <summary>The goal inbox's instruction count at the user's last edit.</summary>
    public int? AuthorityAfterMessageCount { get; init; }

    /// <summary>The payload of <paramref name="goal"/>; an empty one when it has none.</summary>
    /// <exception cref="InvalidDataException">The saved payload is not a coding-goal payload.</exception>
    public static CodingGoalPayload Read(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        if (string.IsNullOrWhiteSpace(goal.ExecutorPayloadJson)) return new CodingGoalPayload([], null);
        try
        {
            return JsonSerializer.Deserialize<CodingGoalPayload>(goal.ExecutorPayloadJson)
                ?? throw new InvalidDataException("The saved goal references could not be read.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The saved goal references could not be read.", exception);
        }
    }
}

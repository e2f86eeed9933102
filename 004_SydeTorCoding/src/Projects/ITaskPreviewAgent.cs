using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Projects;

/// <summary>
/// The agent's view of the open preview of its task (looked up by conversation and checkout): it observes
/// once it holds control, and acts on the observation it last saw.
/// </summary>
public interface ITaskPreviewAgent
{
    /// <summary>Waits until the agent holds control, then observes the preview (at the last viewport when none is given).</summary>
    Task<TaskPreviewAgentObservation> ObserveAsync(
        string conversationId, string workingRoot, TaskPreviewViewport? viewport, CancellationToken ct,
        TaskPreviewWaitProgress? waitProgress = null);

    /// <summary>Runs <paramref name="action"/>'s input on the run, epoch and observation it names.</summary>
    Task<ComputerActionResult> ActAsync(string conversationId, string workingRoot, TaskPreviewAgentAction action, CancellationToken ct);
}

/// <summary>An observation the agent took, under the run and control epoch its actions must name.</summary>
public sealed record TaskPreviewAgentObservation(Guid RunId, long Epoch, ComputerObservation Observation);

/// <summary>Input for the preview, aimed at one run, epoch and observation.</summary>
public sealed record TaskPreviewAgentAction(Guid RunId, long Epoch, string ObservationId, IReadOnlyList<ComputerAction> Actions);

/// <summary>Told each time control changes while the agent waits for it.</summary>
public delegate void TaskPreviewWaitProgress(TaskPreviewControlState state);

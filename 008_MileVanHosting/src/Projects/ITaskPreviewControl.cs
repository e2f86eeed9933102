using SydeTor.Abstractions.Computer;
using SydeTor.Coding.Projects;

namespace MileVan.Hosting.Projects;

/// <summary>
/// Every call except StateAsync carries an epoch, so calls made against an older control state can
/// be told apart, and human observe/act calls are rejected when stale.
/// </summary>
public interface ITaskPreviewControl
{
    /// <summary>Snapshot of mode, holder, work state, and status text.</summary>
    Task<TaskPreviewControlState> StateAsync(TaskPreviewRun run, CancellationToken ct);

    /// <summary>Explicit human takeover. Never yields by itself.</summary>
    Task<TaskPreviewControlState> TakeAsync(TaskPreviewRun run, long epoch, CancellationToken ct);

    /// <summary>Human yield. No-op when the model holds control.</summary>
    Task<TaskPreviewControlState> ReturnAsync(TaskPreviewRun run, long epoch, CancellationToken ct);

    /// <summary>Observe as the human-controlled client. Stale receipts are rejected.</summary>
    Task<ComputerObservation> ObserveHumanAsync(
        TaskPreviewRun run, long epoch, TaskPreviewViewport viewport, CancellationToken ct);

    /// <summary>Act as the human-controlled client. Stale observations/mode are rejected.</summary>
    Task<ComputerActionResult> ActHumanAsync(
        TaskPreviewRun run, long epoch, string observationId,
        IReadOnlyList<ComputerAction> actions, CancellationToken ct);
}

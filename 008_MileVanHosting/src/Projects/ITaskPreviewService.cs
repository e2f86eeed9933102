/*
 * Defines the preview service contract. A caller reviews a task into a plan, opens a run after an
 * authorize callback, then captures and validates frames and stops the run. Diagnostics members
 * have defaults that throw NotSupportedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Coding.Projects;

namespace MileVan.Hosting.Projects;

public interface ITaskPreviewService : IAsyncDisposable
{
    Task<TaskPreviewPlan> ReviewAsync(string taskId, string workingRoot, CancellationToken ct);
    /// <summary>
    /// The authorize callback is passed in for the implementation to invoke with the token.
    /// </summary>
    Task<TaskPreviewRun> OpenAsync(TaskPreviewPlan plan, Func<CancellationToken, Task> authorize, CancellationToken ct);
    Task<TaskPreviewRun?> CurrentAsync(TaskPreviewBinding binding, CancellationToken ct);
    Task<TaskPreviewFrame> CaptureAsync(TaskPreviewRun run, TaskPreviewViewport viewport, TaskPreviewPoint point, CancellationToken ct);
    Task ValidateAsync(TaskPreviewFrame frame, CancellationToken ct);
    Task StopAsync(TaskPreviewRun run, CancellationToken ct);
    /// <summary>
    /// Implementations without diagnostics inherit these throwing defaults, so callers must handle
    /// NotSupportedException.
    /// </summary>
    Task<TaskPreviewDiagnosticsSnapshot> ReadDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
        => throw new NotSupportedException("Preview diagnostics are unavailable.");

    Task ClearDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
        => throw new NotSupportedException("Preview diagnostics are unavailable.");

    Task<TaskPreviewDiagnostic> SelectDiagnosticAsync(TaskPreviewRun run, long sequence, CancellationToken ct)
        => throw new NotSupportedException("Preview diagnostics are unavailable.");
}

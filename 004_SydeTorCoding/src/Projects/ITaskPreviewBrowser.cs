using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Projects;

/// <summary>The browser a task preview is shown in: one page on the app's loopback address.</summary>
public interface ITaskPreviewBrowser : IAsyncDisposable
{
    /// <summary>Opens <paramref name="url"/> and returns the address the page settled on.</summary>
    Task<string> OpenAsync(Uri url, CancellationToken ct);

    /// <summary>Throws when the page closed or left the run's origin.</summary>
    Task CheckAsync(TaskPreviewRun run, CancellationToken ct);

    /// <summary>
    /// A screenshot at <paramref name="viewport"/>; with <paramref name="point"/> (taken on
    /// <paramref name="previous"/>), also the element there.
    /// </summary>
    Task<TaskPreviewFrame> CaptureAsync(TaskPreviewRun run, TaskPreviewViewport viewport, TaskPreviewPoint? point, TaskPreviewFrame? previous, CancellationToken ct);

    /// <summary>Throws when the page no longer shows what <paramref name="frame"/> captured.</summary>
    Task CheckObservationAsync(TaskPreviewFrame frame, CancellationToken ct);
}

/// <summary>A preview browser that takes input as computer actions.</summary>
public interface ITaskPreviewInputBrowser
{
    /// <summary>Observes the page at <paramref name="viewport"/>; <paramref name="check"/> runs before each read.</summary>
    Task<ComputerObservation> ObserveInputAsync(TaskPreviewRun run, TaskPreviewViewport viewport, Func<CancellationToken, Task> check, CancellationToken ct);

    /// <summary>
    /// Runs <paramref name="batch"/>; <paramref name="check"/> runs before each read and
    /// <paramref name="beforeAction"/> right before each action (it throws to hold the rest).
    /// </summary>
    Task<ComputerActionResult> ActInputAsync(TaskPreviewRun run, ComputerActionBatch batch, Func<CancellationToken, Task> check, Action<ComputerAction> beforeAction, CancellationToken ct);
}

/// <summary>A preview browser that runs saved checks.</summary>
public interface ITaskPreviewCheckBrowser
{
    /// <summary>Looks for the element <paramref name="assertion"/> names; <paramref name="identity"/> runs before and after.</summary>
    Task<TaskPreviewCheckObservation> AssertAsync(TaskPreviewRun run, TaskPreviewCheckAssertion assertion, Func<CancellationToken, Task> identity, CancellationToken ct);

    /// <summary>Throws when the page left the document <paramref name="observed"/> was taken on.</summary>
    Task ValidateDocumentAsync(TaskPreviewRun run, TaskPreviewCheckObservation observed, CancellationToken ct);
}

/// <summary>A preview browser that keeps the page's console, error and network diagnostics.</summary>
public interface ITaskPreviewDiagnosticsBrowser
{
    /// <summary>The counts and recent entries.</summary>
    Task<TaskPreviewDiagnosticsSnapshot> ReadDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct);

    /// <summary>Forgets every entry and count.</summary>
    Task ClearDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct);
}

/*
 * Shows a board of local AI runtime activity that a background loop refreshes by calling ReadQueue
 * about once per second until the component is disposed. Each result is applied on the renderer's
 * context through InvokeAsync, which stores it as the live snapshot, sets an unavailable marker
 * and reports the headline through OnStatusChanged when it changes. Until a read lands, the
 * Snapshot parameter is shown, or failing that an empty partial snapshot. Rows from this process
 * with this OwnerId drive the headline, and Dispose cancels the lifetime token, which ends the
 * loop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.App.Components.Chat;
/// <summary>Board for shared local AI activity. Answer elapsed time is not a
/// progress estimate and cancelling does not interrupt another app's model request.</summary>
public partial class LocalRuntimeQueue : ComponentBase, IDisposable
{
    [Parameter] public LocalLlmRuntimeQueueSnapshot? Snapshot { get; set; }
    [Parameter] public Func<CancellationToken, Task<LocalLlmRuntimeQueueSnapshot>>? ReadQueue { get; set; }
    [Parameter] public string OwnerId { get; set; } = "";
    [Parameter] public bool IsRunning { get; set; }
    [Parameter] public EventCallback OnStop { get; set; }
    [Parameter] public EventCallback OnChooseModel { get; set; }
    [Parameter] public EventCallback<string?> OnStatusChanged { get; set; }
    [Parameter] public DateTimeOffset? UtcNow { get; set; }
    /// <summary>
    /// Cancelled by Dispose and disposed in the poll loop's finally block, so the loop owns its
    /// disposal.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private LocalLlmRuntimeQueueSnapshot? _live;
    private string? _error;
    private string? _lastStatus;
    private int _disposed;
    private LocalLlmRuntimeQueueSnapshot Current => _live ?? Snapshot
        ?? new LocalLlmRuntimeQueueSnapshot(Array.Empty<LocalLlmRuntimeQueueItem>(), isPartial: true);
    private DateTimeOffset Now => UtcNow ?? DateTimeOffset.UtcNow;
    /// <summary>
    /// Both process id and OwnerId must match, so the same OwnerId in another process counts as
    /// someone else's work.
    /// </summary>
    private bool IsOwn(LocalLlmRuntimeQueueItem row) => row.ProcessId == Environment.ProcessId && row.OwnerId == OwnerId;
    private LocalLlmRuntimeQueueItem? Own => IsRunning ? Current.Items.FirstOrDefault(IsOwn) : null;
    private LocalLlmRuntimeQueueItem? Waiting => Own is { Phase: not LocalLlmRuntimeQueuePhase.Running } own ? own : null;
    /// <summary>
    /// Headline precedence: waiting in process, then waiting for the device, then running, then the
    /// neutral title.
    /// </summary>
    private string Headline => Waiting is { Phase: LocalLlmRuntimeQueuePhase.WaitingInProcess }
        ? "Waiting for local AI in this app" : Waiting is not null ? "Waiting for local AI on this device"
        : Own is not null ? "Using local model" : "Local AI activity";
    protected override void OnInitialized() => _ = Task.Run(PollAsync);

    private async Task PollAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // Captured before the await so a snapshot read under an older OwnerId can be
                // recognised and dropped afterwards.
                var reader = ReadQueue; var owner = OwnerId;
                if (reader is not null)
                {
                    LocalLlmRuntimeQueueSnapshot snapshot;
                    try { snapshot = await reader(_lifetime.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                    catch (Exception) { snapshot = new LocalLlmRuntimeQueueSnapshot(Array.Empty<LocalLlmRuntimeQueueItem>(), isPartial: true); }
                    await InvokeAsync(async () =>
                    {
                        // Skips stale results after disposal or after OwnerId changed while the
                        // read was in flight.
                        if (_lifetime.IsCancellationRequested || owner != OwnerId) return;
                        _live = snapshot; _error = snapshot.IsPartial && snapshot.Items.Count == 0 ? "unavailable" : null;
                        var status = Own is null ? null : Headline;
                        // Raised only on change: null when no own row is visible, otherwise the
                        // current headline.
                        if (_lastStatus != status) { _lastStatus = status; await OnStatusChanged.InvokeAsync(status); }
                        StateHasChanged();
                    });
                }
                await Task.Delay(TimeSpan.FromSeconds(1), _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
        finally { _lifetime.Dispose(); }
    }

    /// <summary>
    /// Example: 90 seconds gives TotalMinutes 1.5, so "1m 30s"; 45 seconds gives "45s"; a negative
    /// span shows "0s".
    /// </summary>
    private static string Duration(TimeSpan value) => value.TotalMinutes >= 1
        ? $"{Math.Max(0, (int)value.TotalMinutes)}m {Math.Max(0, value.Seconds)}s"
        : $"{Math.Max(0, (int)value.TotalSeconds)}s";
    private static string State(LocalLlmRuntimeQueuePhase phase) => phase switch
    {
        LocalLlmRuntimeQueuePhase.WaitingInProcess => "Waiting in app",
        LocalLlmRuntimeQueuePhase.Running => "Using model",
        _ => "Waiting for device",
    };
    /// <summary>
    /// A Discovery scheduling class wins over every kind, and only then is the workload kind used.
    /// </summary>
    private static string Work(LocalLlmRuntimeQueueItem row) => row.SchedulingClass == LocalLlmSchedulingClass.Discovery
        ? "Choosing a model"
        : row.Kind == LocalLlmWorkloadKind.SearchIndexing ? "Search indexing"
        : row.Kind == LocalLlmWorkloadKind.ImageProcessing ? "Image processing"
        : row.Workload switch { LlmWorkloadKind.DataProcessing => "Data processing", LlmWorkloadKind.Maintenance => "Maintenance", _ => "Model request" };

    /// <summary>
    /// Interlocked exchange makes repeated Dispose calls cancel only once.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) _lifetime.Cancel(); }
}

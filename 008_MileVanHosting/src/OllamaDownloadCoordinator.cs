/*
 * Runs at most one Ollama model pull in the background and exposes its state as immutable
 * snapshots. TryStart admits an operation under _gate and starts RunAsync. RunAsync has the store
 * begin the pull, streams progress from the client, then has the store finish and verify it. Each
 * state change replaces _current under the lock and then raises Changed outside it, and the store
 * steps also raise AdmissionChanged. Cancel and DisposeAsync cancel the operation's token.
 * RunAsync then marks the operation Finishing, waits for the cancellation to drain, and publishes
 * the final snapshot while clearing _active.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

/// <summary>An in-memory, singleton-safe observation of a desktop-owned pull.</summary>
public sealed record OllamaDownloadSnapshot(Guid Id,
                                            string Endpoint,
                                            string Model,
                                            OllamaDownloadPhase Phase,
                                            string Message,
                                            OllamaPullProgress? Progress = null,
                                            ManagedOllamaArtifact? Artifact = null)
{
    /// <summary>
    /// Phases not listed here, such as Downloaded, Cancelled and Failed, count as not running.
    /// </summary>
    public bool IsRunning => Phase is OllamaDownloadPhase.Preparing or
                             OllamaDownloadPhase.Downloading or OllamaDownloadPhase.Finalizing or OllamaDownloadPhase.Cancelling;
}

/// <summary>
/// Coordinates one desktop-owned Ollama pull at a time.
/// Transfers survive page navigation but are deliberately not restored after restart.
/// </summary>
public sealed class OllamaDownloadCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Per-run state: Initial.Id identifies the session for Cancel, Cancellation holds the
    /// CancelAsync task, and Finishing marks that the run has its result. Cancellation and
    /// Finishing are read and written only under _gate.
    /// </summary>
    private sealed class Operation
    {
        public Operation(OllamaDownloadSnapshot initial)
        {
            Initial = initial;
            Lifetime = new CancellationTokenSource();
            // A completed task lets RunAsync await Cancellation uniformly even when no cancel was
            // requested.
            Cancellation = Task.CompletedTask;
        }

        public OllamaDownloadSnapshot Initial { get; }
        public CancellationTokenSource Lifetime { get; }
        public CancellationToken Token => Lifetime.Token;
        public Task Cancellation;
        public bool Finishing;
    }

    private readonly ModelSourcesStore _store;
    private readonly OllamaSetupClient _client;
    private readonly ILogger<OllamaDownloadCoordinator> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Non-null only while a run is in progress; clearing it is what allows the next TryStart.
    /// </summary>
    private Operation? _active;
    /// <summary>
    /// Keeps the last snapshot after a run ends, so observers still see the final result.
    /// </summary>
    private OllamaDownloadSnapshot? _current;
    private Task _worker = Task.CompletedTask;
    /// <summary>
    /// Once set by DisposeAsync, TryStart refuses every new pull.
    /// </summary>
    private bool _closing;

    public OllamaDownloadCoordinator(ModelSourcesStore store, OllamaSetupClient client,
                                     ILogger<OllamaDownloadCoordinator> logger)
    {
        _store = store; _client = client; _logger = logger;
    }

    public OllamaDownloadSnapshot? Current { get { lock (_gate) return _current; } }
    public event Action? Changed;

    // Raised after the store accepts a pull and again after it verifies the result.
    public event Action? AdmissionChanged;

    /// <summary>
    /// Validation and normalization happen before the lock, so bad input throws without changing
    /// any state. Returns false while closing or while another run is active. _current, _active and
    /// _worker are set together under the lock. Changed is raised afterwards, so listener code
    /// never runs while the gate is held.
    /// </summary>
    public bool TryStart(ModelSourcesDocument baseline, string endpoint, string model)
    {
        endpoint = OllamaSetupClient.ValidateEndpoint(endpoint);
        model = OllamaSetupClient.NormalizeModel(model);
        Operation operation;
        lock (_gate)
        {
            if (_closing || _active is not null) return false;
            var snapshot = new OllamaDownloadSnapshot(Guid.NewGuid(), endpoint, model,
                OllamaDownloadPhase.Preparing,
                "Checking installed models and recording the download hold…");
            operation = new Operation(snapshot);
            _current = snapshot;
            _active = operation;
            _worker = Task.Run(() => RunAsync(operation, baseline));
        }
        Notify();
        return true;
    }

    public void Cancel(Guid id)
    {
        lock (_gate)
        {
            var operation = _active;
            // Stale ids, a run that is already finishing, and repeat requests are ignored, so
            // cancellation is requested at most once per operation.
            if (operation is null || operation.Finishing || operation.Initial.Id != id ||
                operation.Token.IsCancellationRequested) return;
            RequestCancellation(operation);
        }
        Notify();
    }

    // Requires _gate and the exact active session. Publishes immediately; the
    // run's catch later synchronizes its Message and commits a Cancelled snapshot.
    private void RequestCancellation(Operation operation)
    {
        // _current is non-null here because an active operation implies TryStart set it. Because
        // the token is cancelled next, PublishProgress drops later updates and cannot overwrite
        // this Cancelling state.
        _current = _current! with { Phase = OllamaDownloadPhase.Cancelling,
                                    Message = "Stopping the download connection…" };
        // The task is stored so RunAsync can await it before disposing the token source.
        operation.Cancellation = operation.Lifetime.CancelAsync();
    }

    private async Task RunAsync(Operation operation, ModelSourcesDocument baseline)
    {
        var token = operation.Token;
        var snapshot = operation.Initial;
        // The result starts as the initial snapshot and is replaced on success, cancellation or
        // failure; snapshot keeps the latest state to build from.
        var result = snapshot;
        try
        {
            var pull = await _store.BeginPullAsync(baseline, snapshot.Endpoint, snapshot.Model,
                _client, token).ConfigureAwait(false);
            using (pull)
            {
                Notify(AdmissionChanged);
                // Endpoint and model come from the store's artifact, so the snapshot reflects what
                // the store recorded rather than the raw request.
                snapshot = snapshot with { Endpoint = pull.Artifact.Endpoint,
                                           Model = pull.Artifact.Model,
                                           Artifact = pull.Artifact,
                                           Phase = OllamaDownloadPhase.Downloading,
                                           Message = "Downloading from Ollama…" };
                PublishProgress(operation, snapshot);
                // A null value lets the first event publish immediately. Example: events at 0, 100
                // and 260 ms publish at 0 and 260 and skip 100.
                long? lastPublish = null;
                Exception? faulted = null;
                var progress = _client.PullAsync(snapshot.Endpoint, snapshot.Model,
                                                 token).ConfigureAwait(false);
                // Enumerating by hand lets a failure from MoveNextAsync be captured, the iterator
                // disposed, and the failure rethrown with its original stack trace.
                var iterator = progress.GetAsyncEnumerator();
                try
                {
                    while (await iterator.MoveNextAsync())
                    {
                        var current = iterator.Current;
                        // Suppress progress below the display cadence. Never buffer
                        // pull events in the coordinator.
                        if (lastPublish is not long last ||
                            Stopwatch.GetElapsedTime(last) >= TimeSpan.FromMilliseconds(250))
                        {
                            lastPublish = Stopwatch.GetTimestamp();
                            // Each published event keeps its numbers but has its Status replaced
                            // by "Downloading".
                            PublishProgress(operation, snapshot with
                            { Progress = current with { Status = "Downloading" } });
                        }
                    }
                }
                catch (Exception ex) { faulted = ex; }
                await iterator.DisposeAsync();
                if (faulted is not null) ExceptionDispatchInfo.Capture(faulted).Throw();

                PublishProgress(operation, snapshot with
                { Phase = OllamaDownloadPhase.Finalizing, Message = "Checking the installed model's exact artifact…" });
                var verified = await _store.FinishPullAsync(pull, _client,
                    token).ConfigureAwait(false);
                // Fires only after the store has verified the pull; the result is assigned only
                // after this step.
                Notify(AdmissionChanged);
                result = snapshot with { Phase = OllamaDownloadPhase.Downloaded,
                                         Artifact = verified,
                                         Message = "Download verified in Ollama. Review the installed model before using it." };
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter treats only this operation's own cancellation as Cancelled; any other
            // OperationCanceledException falls through to the Failed branch.
            result = snapshot with { Phase = OllamaDownloadPhase.Cancelled,
                                     Message = "Download connection cancelled. Ollama may keep bytes it received. Review the installed model before resuming." };
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogWarning("Ollama download {DownloadId} did not complete ({FailureType}).",
                snapshot.Id, ex.GetType().Name);
            result = snapshot with { Phase = OllamaDownloadPhase.Failed,
                                     Message = "Could not verify the download. Review the installed model to refresh its status before retrying." };
        }

        // Synchronize with TryStart/Cancel, then let cancellation finish draining
        // without holding the UI gate. No cancellation may begin after Finishing.
        Task cancellation;
        // Setting Finishing under the lock stops Cancel and DisposeAsync from starting a new
        // cancellation. The captured task is therefore final: either completed, or the one
        // returned by CancelAsync.
        lock (_gate)
        {
            operation.Finishing = true;
            cancellation = operation.Cancellation;
        }
        // The drain is awaited outside the lock, and the token source is disposed in every case
        // once it ends.
        try { await cancellation.ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogWarning("Ollama download cancellation could not drain cleanly ({FailureType}).",
                ex.GetType().Name);
        }
        finally { operation.Lifetime.Dispose(); }
        // The result is written directly rather than through PublishProgress, because that method
        // would drop it when the token was cancelled.
        lock (_gate)
        {
            _current = result;
            _active = null;
        }
        Notify();
    }

    private void PublishProgress(Operation operation, OllamaDownloadSnapshot update)
    {
        lock (_gate)
        {
            // Updates from a replaced operation, or any update after cancellation, are dropped.
            if (!ReferenceEquals(_active, operation) || operation.Token.IsCancellationRequested)
                return;
            _current = update;
        }
        Notify();
    }

    private void Notify() => Notify(Changed);

    /// <summary>
    /// Listeners are invoked one by one, so a throwing observer is logged by type and does not stop
    /// the others or the run.
    /// </summary>
    private void Notify(Action? listeners)
    {
        if (listeners is null) return;
        foreach (var listener in listeners.GetInvocationList())
        {
            try { ((Action)listener)(); }
            catch (Exception ex) { _logger.LogWarning("Ollama download observer failed ({FailureType}).",
                ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Blocks new starts, cancels an active run unless it is finishing or already cancelled, and
    /// then waits for the worker to publish its final snapshot.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task worker;
        lock (_gate)
        {
            _closing = true;
            var operation = _active;
            if (operation is not null && !operation.Finishing &&
                !operation.Token.IsCancellationRequested)
                RequestCancellation(operation);
            worker = _worker; // The active worker owns/drains its own finalizer.
        }
        await worker.ConfigureAwait(false);
    }
}

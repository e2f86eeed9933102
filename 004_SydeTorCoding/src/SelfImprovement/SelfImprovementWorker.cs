using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// Works the self-improvement backlog in the background: when enabled, admitted and idle, it takes the oldest
/// queued item, runs one cycle for it through the host, and records the outcome on the item. It checks again
/// every minute and whenever it is woken.
/// </summary>
public sealed class SelfImprovementWorker(
    ISelfImprovementBacklog backlog,
    ISelfImprovementCycleHost host,
    SelfImprovementIdleGate gate,
    Func<SelfImprovementOptions> options,
    Func<bool> admitsNewRuns,
    TimeProvider? time = null,
    ILogger<SelfImprovementWorker>? logger = null) : IAsyncDisposable
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _one = new(1, 1);
    private CancellationTokenSource? _cycle;
    private Task _loop = Task.CompletedTask;
    private string _status = "Not started.";

    /// <summary>Raised when the status, the active item or the backlog changes.</summary>
    public event Action? Changed;

    /// <summary>Raised after each cycle has settled its item: a safe point to apply finished repairs.</summary>
    public event Action? Checkpoint;

    /// <summary>Whether a cycle is running now.</summary>
    public bool IsRunning => ActiveSessionId is not null || _cycle is not null;

    /// <summary>The session the running cycle works in; null when none runs.</summary>
    public string? ActiveSessionId { get; private set; }

    /// <summary>What the worker is doing, in a sentence.</summary>
    public string Status => _status;

    /// <summary>Why the worker is not working now; empty when it may.</summary>
    public IReadOnlyList<string> WaitingReasons
    {
        get
        {
            if (!options().Enabled) return ["Self-improvement is turned off."];
            if (!admitsNewRuns()) return ["New runs are not admitted now."];
            return gate.WaitingReasons();
        }
    }

    /// <summary>Starts the background loop once.</summary>
    public void Start()
    {
        if (_loop.IsCompleted && !_stop.IsCancellationRequested)
            _loop = Task.Run(LoopAsync);
    }

    /// <summary>Checks the backlog now instead of at the next minute.</summary>
    public void Wake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private async Task LoopAsync()
    {
        gate.UserActive += StopWhenUserReturns;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try { await RunOnceAsync(_stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Self-improvement pass failed.");
                    SetStatus("The last pass failed: " + ex.Message);
                }
                try { await _wake.WaitAsync(CheckEvery, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            gate.UserActive -= StopWhenUserReturns;
        }
    }

    private void StopWhenUserReturns()
    {
        if (options().StopWhenUserReturns) _cycle?.Cancel();
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var settings = options();
        var waiting = WaitingReasons;
        if (waiting.Count > 0)
        {
            SetStatus(waiting[0]);
            return;
        }
        var item = (await backlog.ListAsync(ct).ConfigureAwait(false))
            .Where(i => i.Stage == SelfImprovementStage.Queued && i.Attempts < settings.MaxAttemptsPerItem)
            .OrderBy(i => i.CreatedUtc)
            .FirstOrDefault();
        if (item is null)
        {
            SetStatus("Nothing to improve.");
            return;
        }
        var root = host.ResolveRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            SetStatus("The source repository could not be found.");
            return;
        }
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false))
            return;
        try { await RunItemAsync(item, root, settings, ct).ConfigureAwait(false); }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Starts a cycle for the item <paramref name="id"/> now, without waiting for idle time or the next check; refused
    /// while a cycle runs, while new runs are not admitted, or when the item is not queued or waiting for a person.
    /// </summary>
    public async Task<SelfImprovementRunStart> RunNowAsync(string id, CancellationToken ct = default)
    {
        if (!admitsNewRuns())
            return new(false, "New runs are not admitted now.");
        var item = (await backlog.ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(i => i.Id == id);
        if (item is null)
            return new(false, "This item is no longer in the backlog.");
        if (item.Stage is not (SelfImprovementStage.Queued or SelfImprovementStage.NeedsHuman))
            return new(false, "Only a queued item or one that needs you can run now.");
        var root = host.ResolveRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
            return new(false, "The source repository could not be found.");
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false))
            return new(false, "A cycle is already running.");
        var settings = options();
        _ = Task.Run(async () =>
        {
            try { await RunItemAsync(item, root, settings, _stop.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Self-improvement run of {Title} failed.", item.Title);
                SetStatus("The last pass failed: " + ex.Message);
            }
            finally { _one.Release(); }
        });
        return new(true);
    }

    private async Task RunItemAsync(SelfImprovementItem item, string root, SelfImprovementOptions settings, CancellationToken ct)
    {
        item = await backlog.UpdateAsync(item.Id, i => i with
        {
            Stage = SelfImprovementStage.InProgress,
            Attempts = i.Attempts + 1,
            LastAttemptUtc = _time.GetUtcNow().UtcDateTime,
        }, item.Revision, ct).ConfigureAwait(false);
        using var cycle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cycle = cycle;
        SetStatus("Working on: " + item.Title);
        SelfImprovementCycleResult result;
        try
        {
            result = await host.RunAsync(item, new SelfImprovementCycleContext(root, settings, session =>
            {
                ActiveSessionId = session;
                Changed?.Invoke();
            }), cycle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
        {
            result = new SelfImprovementCycleResult(SelfImprovementCycleOutcome.Cancelled, "Stopped because you came back.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new SelfImprovementCycleResult(SelfImprovementCycleOutcome.Failed, ex.Message);
        }
        finally
        {
            _cycle = null;
            ActiveSessionId = null;
        }

        var attempts = item.Attempts;
        await backlog.UpdateAsync(item.Id, i => i with
        {
            Stage = result.Outcome switch
            {
                SelfImprovementCycleOutcome.Verified => result.Merged ? SelfImprovementStage.Merged : SelfImprovementStage.Verified,
                SelfImprovementCycleOutcome.Cancelled => SelfImprovementStage.Queued,
                _ => attempts >= settings.MaxAttemptsPerItem ? SelfImprovementStage.NeedsHuman : SelfImprovementStage.Queued,
            },
            Note = result.Summary,
            Evidence = result.Evidence ?? i.Evidence,
            Branch = result.Branch ?? i.Branch,
            Commit = result.Commit ?? i.Commit,
            SessionId = result.SessionId ?? i.SessionId,
        }, ct: CancellationToken.None).ConfigureAwait(false);
        SetStatus(result.Outcome == SelfImprovementCycleOutcome.Verified ? "Verified a fix for: " + item.Title : result.Summary);
        Checkpoint?.Invoke();
    }

    private void SetStatus(string status)
    {
        if (_status == status) return;
        _status = status;
        Changed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _cycle?.Cancel();
        try { await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _stop.Dispose();
        _wake.Dispose();
    }
}

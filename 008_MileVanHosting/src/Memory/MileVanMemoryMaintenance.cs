using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Background consolidation for the desktop: a startup pass over every scope (the "sweep"), then
/// a periodic pass while the product is actually being used — after memory activity settles.
/// </summary>
public sealed class MileVanDreamingOptions
{
    /// <summary>Grace before the first pass, so startup stays unloaded.</summary>
    public TimeSpan StartupDelay { get; set; } = TimeSpan.FromSeconds(45);

    /// <summary>Quiet required after the last memory activity before a consolidation pass.</summary>
    public TimeSpan IdleDelay { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How often the loop wakes to check IsDue and the idle steps. A pass can start up to one
    /// interval after it becomes due.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Minimum spacing between time-decay sweeps on a still-active product.</summary>
    public TimeSpan TimeSweepInterval { get; set; } = TimeSpan.FromDays(1);

    /// <summary>Scopes rewritten per pass at most (one user on the desktop, but stay bounded).</summary>
    public int MaxScopesPerRun { get; set; } = 4;
}

/// <summary>
/// Hosted polling loop that runs consolidation passes and idle-gated steps. RunOnceAsync and
/// RunDueStepsAsync can also be called directly.
/// </summary>
public sealed class MileVanMemoryMaintenance : IHostedService, IAsyncDisposable
{
    // Shared across hosts in the process (hence static): overlapping maintenance passes would
    // double-apply lifecycle changes over one store.
    private static readonly SemaphoreSlim ProcessWide = new(1, 1);

    private readonly IServiceScopeFactory _scopes;
    private readonly MileVanMemoryTurns _turns;
    private readonly PersonalMemoryOptions _options;
    private readonly MileVanDreamingOptions _dreaming;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<IIdleMaintenanceStep> _steps;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private DateTimeOffset _started;
    private bool _startupPassDone;
    /// <summary>
    /// Written and read through Interlocked, because RunOnceAsync may run on a caller's thread
    /// while the loop reads it.
    /// </summary>
    private long _consolidatedGeneration;
    /// <summary>
    /// MinValue makes the first pass a time sweep as well.
    /// </summary>
    private DateTimeOffset _lastTimeSweep = DateTimeOffset.MinValue;
    private int _disposed;

    public MileVanMemoryMaintenance(
        IServiceScopeFactory scopes,
        MileVanMemoryTurns turns,
        PersonalMemoryOptions options,
        MileVanDreamingOptions dreaming,
        ILogger<MileVanMemoryMaintenance>? logger = null,
        TimeProvider? time = null,
        IEnumerable<IIdleMaintenanceStep>? steps = null)
    {
        _scopes = scopes;
        _turns = turns;
        _options = options;
        _dreaming = dreaming;
        _logger = logger ?? NullLogger<MileVanMemoryMaintenance>.Instance;
        _time = time ?? TimeProvider.System;
        // Copied once; DueSteps keeps this registration order.
        _steps = steps?.ToArray() ?? [];
    }

    /// <summary>The number of consolidation passes completed (observable by tests).</summary>
    public int Runs { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // This is the anchor for StartupDelay in both IsDue and IsIdle.
        _started = _time.GetUtcNow();
        _stop = new CancellationTokenSource();
        // CancellationToken.None makes sure the loop task always starts; the loop watches _stop's
        // token itself.
        _loop = Task.Run(() => LoopAsync(_stop.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var stop = _stop;
        // A stop before start, or after disposal, does nothing.
        if (stop is null || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // The loop's delay observes the token, so stopping really stops.
            await stop.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // The source was disposed by a concurrent DisposeAsync, so there is no loop left to
            // stop.
            return;
        }

        if (_loop is not null)
        {
            try
            {
                // The host's token bounds only this wait. If the token fires, StopAsync returns
                // while the loop may still be finishing its current pass.
                await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>Due for a pass: explicit new activity, or the startup sweep, after settling down.</summary>
    public bool IsDue(DateTimeOffset now)
    {
        if (!_options.Enabled || _turns.ActiveCount > 0)
        {
            // Never shed memories out from under a turn that may be recalling them.
            return false;
        }

        if (!_startupPassDone)
        {
            // Before the first pass only StartupDelay counts, not IdleDelay. With the defaults it
            // is 45 s after start, provided no turn is active.
            return now - _started >= _dreaming.StartupDelay;
        }

        // After the startup pass, both conditions must hold. First, IdleDelay of quiet: activity
        // at 10:00 with 2 min means not before 10:02. Second, either a new dirty generation or a
        // due time sweep.
        return now - _turns.LastActivity >= _dreaming.IdleDelay
               && (_turns.DirtyGeneration != Interlocked.Read(ref _consolidatedGeneration)
                   || IsTimeSweepDue(now));
    }

    /// <summary>Time-driven decay needs a periodic re-look at untouched memories.</summary>
    private bool IsTimeSweepDue(DateTimeOffset now) => now - _lastTimeSweep >= _dreaming.TimeSweepInterval;

    // ── Idle background steps ─────────────────────

    /// <summary>True once the product has genuinely gone quiet — the gate for idle steps.</summary>
    public bool IsIdle(DateTimeOffset now)
        => _turns.ActiveCount == 0
           && now - _started >= _dreaming.StartupDelay
           && now - _turns.LastActivity >= _dreaming.IdleDelay;

    /// <summary>Idle-gated steps that are due now, registration order preserved.</summary>
    public IReadOnlyList<IIdleMaintenanceStep> DueSteps(DateTimeOffset now)
        => IsIdle(now) ? _steps.Where(step => step.IsDue(now)).ToArray() : [];

    /// <summary>
    /// Run every due idle step once. Stops between steps as soon as a turn
    /// arrives — a step can only reach foreground code via its next due window.
    /// </summary>
    public async Task<int> RunDueStepsAsync(CancellationToken ct)
    {
        int ran = 0;
        // The due list is taken once. A step that becomes due during this run waits for the next
        // poll.
        foreach (var step in DueSteps(_time.GetUtcNow()))
        {
            ct.ThrowIfCancellationRequested();
            if (_turns.ActiveCount > 0)
            {
                break; // Never pin a model underneath a live turn.
            }

            try
            {
                await step.RunAsync(ct).ConfigureAwait(false);
                ran++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation ends the loop. Any other failure is logged, and ran counts only the
                // steps that succeeded.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "Idle maintenance step {Step} failed ({Error}); it will be tried again when due.",
                    step.Name, ex.GetType().Name);
            }
        }

        return ran;
    }

    /// <summary>
    /// Consolidate now (startup sweep) or because new memories arrived and the app settled. Safe to
    /// call directly from tests, and invoked on a loop by the hosted service.
    /// </summary>
    /// <remarks>
    /// One pass per PROCESS: the apply step is a read→reconcile→rewrite of the whole store, and a
    /// second host in the same process turning at once would double-apply lifecycle changes over
    /// each other.
    /// </remarks>
    public async Task<IReadOnlyList<MemoryConsolidationReport>> RunOnceAsync(CancellationToken ct)
    {
        // A zero timeout means no queueing. If another pass holds the gate, this returns empty,
        // and neither the generation nor the startup flag moves, so the pass is attempted again on
        // a later poll.
        if (!await ProcessWide.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return [];
        }

        try
        {
            // Snapshot taken before consolidating. A MarkDirty during the pass leaves
            // DirtyGeneration different from this value, so the next IsDue still fires.
            var generation = _turns.DirtyGeneration;
            var now = _time.GetUtcNow();
            var sweep = IsTimeSweepDue(now);

            using var scope = _scopes.CreateScope();
            var consolidation = scope.ServiceProvider.GetRequiredService<MemoryConsolidationService>();
            // Max(1, …) turns a zero or negative MaxScopesPerRun into one scope per pass.
            var reports = await consolidation.ConsolidatePendingAsync(
                Math.Max(1, _dreaming.MaxScopesPerRun),
                sweep,
                ct).ConfigureAwait(false);

            // State advances only after ConsolidatePendingAsync returns. A throw leaves the
            // generation and the sweep time as they were.
            Interlocked.Exchange(ref _consolidatedGeneration, generation);
            if (sweep)
            {
                _lastTimeSweep = now;
            }

            _startupPassDone = true;
            Runs++;
            foreach (var report in reports.Where(r => !r.Skipped))
            {
                _logger.LogInformation(
                    "Personal memory consolidated: {Added} added, {Updated} updated, {Superseded} superseded, {Expired} expired, {Rejected} rejected, {Suggested} suggestions{Llm}.",
                    report.Added,
                    report.Updated,
                    report.Superseded,
                    report.Expired,
                    report.Rejected,
                    report.AwaitingConfirmation + report.AwaitingCorroboration,
                    report.LlmUsed ? " (model-assisted)" : report.LlmError is null ? "" : " (deterministic; model unavailable)");
            }

            return reports;
        }
        finally
        {
            ProcessWide.Release();
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the earliest check is one PollInterval after start.
                // The TimeProvider overload lets a fake clock drive it.
                await Task.Delay(_dreaming.PollInterval, _time, ct).ConfigureAwait(false);
                if (IsDue(_time.GetUtcNow()))
                {
                    await RunOnceAsync(ct).ConfigureAwait(false);
                }

                // Cheap no-op unless something is due and the product is quiet.
                await RunDueStepsAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed pass retries next window; maintenance never crashes the host.
                _startupPassDone = true;
                // The startup flag is set on failure too, so a failing startup sweep is not
                // retried on every poll. Later attempts follow the idle rule in IsDue.
                _logger.LogWarning(
                    "Personal memory consolidation failed ({Error}); it will retry when new memories arrive.",
                    ex.GetType().Name);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Quiesce before disposing: a pass mid-flight writes through the store, so disposing
        // under it would throw mid-write instead of finishing the pass.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The source is disposed only after the loop has been awaited.
        _stop?.Dispose();
    }
}

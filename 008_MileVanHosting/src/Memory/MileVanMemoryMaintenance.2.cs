using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.PersonalMemory;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.Hosting.Memory;

/// <summary>Scheduling knobs for dreaming; bound from <c>PersonalMemory:Dreaming</c>.</summary>
public sealed class MileVanDreamingOptions
{
    /// <summary>How long after host start the first consolidation pass may run. Keeps it off the startup path.</summary>
    public TimeSpan StartupDelay { get; set; } = TimeSpan.FromSeconds(45);

    /// <summary>Quiet period without a turn before consolidation runs, so it never competes with one in flight.</summary>
    public TimeSpan IdleDelay { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>How often the host checks whether a pass is due.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>How often a pass re-examines old memories that have not been revisited.</summary>
    public TimeSpan TimeSweepInterval { get; set; } = TimeSpan.FromDays(1);

    /// <summary>Upper bound on scopes processed per pass, so a backlog cannot monopolise the model.</summary>
    public int MaxScopesPerRun { get; set; } = 4;
}

/// <summary>
/// Runs personal-memory consolidation after the host has been idle, never on the turn path.
/// </summary>
/// <remarks>
/// <para>
/// The first pass waits for <see cref="MileVanDreamingOptions.StartupDelay"/>; later passes wait for a quiet
/// period (<see cref="MileVanDreamingOptions.IdleDelay"/>) measured from the last turn, and run only when
/// memory changed since the last pass or a time sweep is due.
/// </para>
/// <para>
/// No pass starts while a memory operation is active — see <see cref="MileVanMemoryTurns.ActiveCount"/>.
/// A process-wide semaphore keeps two passes from running at once; a pass that finds it taken returns no reports.
/// </para>
/// </remarks>
public sealed class MileVanMemoryMaintenance : IHostedService, IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly MileVanMemoryTurns _turns;
    private readonly PersonalMemoryOptions _options;
    private readonly MileVanDreamingOptions _dreaming;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Static, so two instances of this service in one process still never consolidate at the same
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim ProcessWide = new(1, 1);

    private CancellationTokenSource? _stop;
    private Task? _loop;
    private DateTimeOffset _started;
    private bool _startupPassDone;
    private long _consolidatedGeneration;

    /// <summary>
    /// When the last time-decay sweep ran. Epoch at startup, which makes the first consolidation pass a sweep —
    /// a process that always restarts before <see cref="MileVanDreamingOptions.TimeSweepInterval"/> elapses
    /// must still get old memories re-examined, and never stamping at start is what guarantees that.
    /// </summary>
    private DateTimeOffset _lastTimeSweep;
    private int _disposed;

    public MileVanMemoryMaintenance(
        IServiceScopeFactory scopes,
        MileVanMemoryTurns turns,
        PersonalMemoryOptions options,
        MileVanDreamingOptions dreaming,
        ILogger<MileVanMemoryMaintenance>? logger = null,
        TimeProvider? time = null)
    {
        _scopes = scopes;
        _turns = turns;
        _options = options;
        _dreaming = dreaming;
        _logger = logger ?? NullLogger<MileVanMemoryMaintenance>.Instance;
        _time = time ?? TimeProvider.System;
        // MinValue makes now minus it exceed any sweep interval, so the first pass always sweeps.
        _lastTimeSweep = DateTimeOffset.MinValue;
    }

    /// <summary>How many consolidation passes have completed, for diagnostics and tests.</summary>
    public int Runs { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _started = _time.GetUtcNow();
        _stop = new CancellationTokenSource();
        // CancellationToken.None so the loop starts even if host start is being cancelled; only
        // _stop ends it.
        _loop = Task.Run(() => LoopAsync(_stop.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var stop = _stop;
        // After disposal _stop is disposed, so cancelling it would throw; return early instead.
        if (stop is null || Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        try
        {
            await stop.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Disposal raced this call and already stopped the loop.
            return;
        }

        if (_loop is not null)
        {
            try
            {
                // The wait is bounded by the host's shutdown token, not the loop, so a slow pass
                // cannot hold shutdown past it.
                await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown asked to stop waiting; the current pass was already cancelled above.
            }
        }
    }

    /// <summary>Whether a consolidation pass should run at <paramref name="now"/>.</summary>
    public bool IsDue(DateTimeOffset now)
    {
        if (!_options.Enabled)
        {
            return false;
        }

        // Never start a pass while a memory operation is in flight.
        if (_turns.ActiveCount > 0)
        {
            return false;
        }

        if (!_startupPassDone)
        {
            // Until the first pass, only time since start matters; turn activity and dirtiness are
            // not checked.
            return now - _started >= _dreaming.StartupDelay;
        }

        // Example: default IdleDelay of 2 minutes and a turn 90 seconds ago gives false; at 2
        // minutes it may run.
        if (now - _turns.LastActivity < _dreaming.IdleDelay)
        {
            return false;
        }

        // A turn changed memory that no pass has examined, or the consolidated state is older than the decay
        // window — either one means a pass now would find something to do.
        return _turns.DirtyGeneration != Interlocked.Read(in _consolidatedGeneration)
            || IsTimeSweepDue(now);
    }

    private bool IsTimeSweepDue(DateTimeOffset now) => now - _lastTimeSweep >= _dreaming.TimeSweepInterval;

    /// <summary>Runs one consolidation pass and returns its reports. Exposed for tests and operator tooling.</summary>
    public async Task<IReadOnlyList<MemoryConsolidationReport>> RunOnceAsync(CancellationToken ct)
    {
        // A zero timeout: a pass already running means this caller returns empty reports instead
        // of waiting.
        if (!await ProcessWide.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return Array.Empty<MemoryConsolidationReport>();
        }

        try
        {
            // Snapshot before the pass, so change that arrives during it stays pending.
            var generation = _turns.DirtyGeneration;
            var now = _time.GetUtcNow();
            var sweep = IsTimeSweepDue(now);

            using var scope = _scopes.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<MemoryConsolidationService>();
            // Math.Max keeps a configured 0 or negative limit from processing nothing; at least
            // one scope per pass.
            var reports = await service.ConsolidatePendingAsync(Math.Max(1, _dreaming.MaxScopesPerRun), sweep, ct).ConfigureAwait(false);

            // Only stored after the pass succeeds; a throw leaves the generation pending, so the
            // change is retried.
            Interlocked.Exchange(ref _consolidatedGeneration, generation);
            if (sweep)
            {
                // Stamped with the time taken before the pass, so the next interval is measured
                // from the pass start.
                _lastTimeSweep = now;
            }

            // Set only on success here; the loop's catch sets it too, so a failing first pass does
            // not bypass the idle wait forever.
            _startupPassDone = true;
            Runs++;
            foreach (var report in reports)
            {
                if (report.Skipped)
                {
                    continue;
                }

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
                // Delay uses the injected TimeProvider, so tests can advance time without waiting.
                await Task.Delay(_dreaming.PollInterval, _time, ct).ConfigureAwait(false);
                if (IsDue(_time.GetUtcNow()))
                {
                    await RunOnceAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // A failed pass ends that pass, not the loop or the host.
                _startupPassDone = true;
                _logger.LogWarning(
                    "Personal memory consolidation failed ({Error}); it will retry when new memories arrive.",
                    exception.GetType().Name);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop runs before the disposed flag is set, since StopAsync returns early once it is set.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Disposed only after the loop has been stopped and awaited.
        _stop?.Dispose();
    }
}

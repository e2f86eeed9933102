using SydeTor.Coding.Goals;
using SydeTor.Agent.Continual;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MileVan.Hosting.Goals;

/// <summary>
/// Compacts the text of sufficiently settled goal receipts and, when the savings justify it, returns
/// the freed space to the file system.
///
/// <para>Runs as an idle maintenance step, or on demand as a manual pass.</para>
///
/// <para>One instance is shared via DI; the timestamp it stamps and the report it publishes are
/// process-wide, and one process-wide gate keeps two passes from running at once. A goal that is
/// currently executing is skipped.</para>
/// </summary>
public sealed class GoalReceiptCompaction : IIdleMaintenanceStep
{
    // Process-wide rather than per instance: see the class remarks.
    private static long _lastRunTicks;
    /// <summary>
    /// Zero until the stray-file check has run once in this process; every path that runs the check
    /// sets it to 1.
    /// </summary>
    private static int _strayChecked;
    private static GoalReceiptCompactionReport? _lastReport;
    /// <summary>
    /// Held for a whole pass and entered with a zero timeout, so a second caller gets null instead
    /// of waiting.
    /// </summary>
    private static readonly SemaphoreSlim ProcessWide = new(1, 1);

    private readonly FileCodingGoalStore _store;
    private readonly AppPreferencesStore _preferences;
    private readonly GoalReceiptCompactionOptions options;
    private readonly CodingGoalRuntimeState? _runtime;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;

    public GoalReceiptCompaction(
        FileCodingGoalStore store,
        AppPreferencesStore preferences,
        GoalReceiptCompactionOptions options,
        CodingGoalRuntimeState? runtime = null,
        ILogger<GoalReceiptCompaction>? logger = null,
        TimeProvider? time = null)
    {
        _store = store;
        _preferences = preferences;
        this.options = options;
        _runtime = runtime;
        _logger = logger ?? NullLogger<GoalReceiptCompaction>.Instance;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string Name => "goal receipt compaction";

    /// <inheritdoc />
    /// <remarks>Follows the user's compact-goal-receipts preference.</remarks>
    public bool IsEnabled => _preferences.Current.CompactGoalReceipts;

    /// <summary>The most recent pass. Process-wide, so the settings fragment reports the same number
    /// whether it was read here or by the idle host's own instance.</summary>
    public static GoalReceiptCompactionReport? LastReport => Volatile.Read(ref _lastReport);

    /// <inheritdoc />
    public bool IsDue(DateTimeOffset now)
    {
        // A stray check is worth one pass whenever the feature is off.
        if (!IsEnabled)
        {
            // With the feature off, the step is due only until the stray check has run once.
            return Volatile.Read(ref _strayChecked) == 0;
        }

        // The stamp starts at zero, so the first pass is due at once; with the default six hours,
        // a pass started at 12:00 is due again from 18:00.
        return now.UtcTicks - Interlocked.Read(ref _lastRunTicks) >= options.Interval.Ticks;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The stray check runs whenever the feature is off, because that is the configuration where no
    /// compaction ever does. One check, once.
    /// </remarks>
    public async Task RunAsync(CancellationToken ct)
    {
        if (IsEnabled)
        {
            // A scheduled pass, not a manual one.
            await RunOnceAsync(manual: false, ct).ConfigureAwait(false);
            return;
        }

        // Exchange rather than a read, so two racing callers cannot both run the check.
        if (Interlocked.Exchange(ref _strayChecked, 1) == 0)
        {
            WarnAboutStrayFiles();
        }
    }

    /// <summary>
    /// Compacts the store; a manual pass runs regardless of whether the feature or the interval call for it.
    ///
    /// <para>Process-wide like the scheduled step: the <see cref="ProcessWide"/> gate keeps two passes
    /// from compacting at once, across every instance the same process holds.</para>
    /// </summary>
    /// <returns>The report, or <c>null</c> when a scheduled pass found the feature off, or a pass was
    /// already running and this one did not wait.</returns>
    public async Task<GoalReceiptCompactionReport?> RunOnceAsync(bool manual, CancellationToken ct = default)
    {
        if (!manual && !IsEnabled)
        {
            return null;
        }

        // A zero timeout returns false at once while another pass holds the gate.
        if (!await ProcessWide.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            var started = _time.GetUtcNow();
            // Stamped at the start, before any work, so a pass that fails or runs long still
            // pushes the next scheduled one a full interval out.
            Interlocked.Exchange(ref _lastRunTicks, started.UtcTicks);
            var results = new List<GoalReceiptCompactionResult>();

            GoalReceiptCompactionReport report;
            try
            {
                var ids = await _store.ListGoalIdsAsync(ct).ConfigureAwait(false);
                foreach (var id in ids)
                {
                    ct.ThrowIfCancellationRequested();
                    // Without a runtime nothing is skipped; a goal executing now is left for a
                    // later pass.
                    if (_runtime?.IsExecuting(id) == true)
                    {
                        continue;
                    }

                    // Each goal gets the time of its own compaction, not the pass start.
                    var result = await _store.CompactAsync(id, options, _time.GetUtcNow(), ct)
                        .ConfigureAwait(false);
                    if (result is not null)
                    {
                        results.Add(result);
                    }
                }

                report = new GoalReceiptCompactionReport(
                    started, _time.GetUtcNow() - started, results, manual, Error: null);
                Log(report);
                // Runs only when every goal was processed; an exception it lets through lands in
                // the catch below and replaces the logged report with an error report.
                WarnAboutStrayFiles();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Keeps the results gathered before the failure.
                report = new GoalReceiptCompactionReport(
                    started, _time.GetUtcNow() - started, results, manual,
                    $"{ex.GetType().Name}: {ex.Message}");
                // Logs only the exception type; the message goes into the report.
                _logger.LogWarning(
                    "Goal receipt compaction failed ({Error}); goals are unchanged beyond what was already saved. It will try again at the next idle pass.",
                    ex.GetType().Name);
            }

            Volatile.Write(ref _lastReport, report);
            return report;
        }
        finally
        {
            ProcessWide.Release();
        }
    }

    private void Log(GoalReceiptCompactionReport report)
    {
        if (report.GoalsChanged == 0)
        {
            _logger.LogInformation(
                "Goal receipt compaction: nothing to release ({Goals} goals checked, {Held} held by activity) in {Ms} ms.",
                report.Goals.Count, report.GoalsHeld, (long)report.Duration.TotalMilliseconds);
            return;
        }

        _logger.LogInformation(
            "Goal receipt compaction: {Receipts} receipt texts compacted ({Bytes}), body logs shrank by {Released} across {Changed} of {Goals} goals ({Held} held by activity) in {Ms} ms.",
            report.ReceiptsCompacted,
            Size(report.BytesCompacted),
            Size(report.LogBytesReleased),
            report.GoalsChanged,
            report.Goals.Count,
            report.GoalsHeld,
            (long)report.Duration.TotalMilliseconds);
    }

    /// <summary>
    /// Warns when the goals folder holds at least <see cref="GoalReceiptCompactionOptions.StrayWarningBytes"/>
    /// of files Lanverel Code does not use, naming the first three.
    /// </summary>
    private void WarnAboutStrayFiles()
    {
        // Marked before any early return, so a disabled warning or a failed inspection still
        // counts as the one check.
        Volatile.Write(ref _strayChecked, 1);
        if (options.StrayWarningBytes <= 0)
        {
            return;
        }

        GoalStoreInventoryReport report;
        try
        {
            report = _store.Inspect();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        if (report.StrayBytes < options.StrayWarningBytes)
        {
            return;
        }

        _logger.LogWarning(
            "The goals folder holds {Count} files Lanverel Code does not use ({Bytes}): {Largest}. Settings > Data and logs lists them; remove them yourself if you no longer need them.",
            report.Stray.Count,
            Size(report.StrayBytes),
            string.Join(", ", report.Stray.Take(3).Select(file => $"{Path.GetFileName(file.Path)} {Size(file.Bytes)}")));
    }

    /// <summary>The whole-unit bands a person reads a size in; fractional, as file managers show them.</summary>
    public static string Size(long bytes)
    {
        const long GB = 1024L * 1024 * 1024;
        const long MB = 1024 * 1024;
        const long KB = 1024;

        // Bands are binary: 5,000,000 bytes reads 4.8 MB, 2048 reads 2 KB, 1023 stays 1023 B, and
        // a negative count falls through to bytes.
        return bytes >= GB
            ? $"{bytes / (double)GB:0.##} GB"
            : bytes >= MB
                ? $"{bytes / (double)MB:0.#} MB"
                : bytes >= KB
                    ? $"{bytes / (double)KB:0} KB"
                    : $"{bytes} B";
    }

    /// <summary>Test seam: clears the process-wide timestamp, stray check and report.</summary>
    internal static void ResetForTests()
    {
        Interlocked.Exchange(ref _lastRunTicks, 0);
        Volatile.Write(ref _strayChecked, 0);
        Volatile.Write(ref _lastReport, null);
    }
}

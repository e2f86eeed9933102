/*
 * Coordinates a running app host with an out-of-process watchdog through a shared SupervisionStore
 * state. SupervisorRuntime, once it owns the "host" slot, runs a five-second heartbeat that
 * records the host's exact process identity and UI responsiveness. Only after the first completed
 * pulse does it release the checkpoint and attention loops, and it also pins the running
 * executable and records exit reasons. SupervisorWatchdog runs as its own process: it admits a
 * restarted host by generation and single-use token, holds the "watchdog" slot, stamps itself into
 * state and ticks a WatchdogEngine every five seconds until supervision is disabled or an exit is
 * recorded. NativeProcessControl gives that engine exact-identity checks, a start-time-checked
 * stop and a macOS bash launcher that reports the child PID.
 */
using System.Diagnostics;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

/// <summary>Publishes authenticated UI progress and exact host identity without trusting UI code with repair authority.</summary>
public sealed class SupervisorRuntime : IAsyncDisposable
{
    /// <summary>
    /// Shared durable state; every change here goes through UpdateAsync callbacks, and several
    /// callbacks return null in the cases they reject.
    /// </summary>
    private readonly SupervisionStore _store;
    /// <summary>
    /// Random per-construction id written as Host.Instance; pulse, pin and exit paths compare
    /// against it to detect that another host has taken over.
    /// </summary>
    private readonly string _instance = Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Non-null only when TryOwn("host") succeeded; it gates every background loop and is held
    /// until DisposeAsync.
    /// </summary>
    private readonly FileStream? _owner;
    private readonly Task _pulse;
    private readonly Task _checkpoints;
    private readonly Task _attention;
    /// <summary>
    /// Completed true after the first pulse, or false if the pulse loop ends first; the checkpoint
    /// and attention loops wait on it, so neither runs before admission.
    /// </summary>
    private readonly TaskCompletionSource<bool> _admitted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0/1 flag taken with CompareExchange so at most one registration task runs at a time.
    /// </summary>
    private int _registering;
    private Task _registration = Task.CompletedTask;
    private readonly Func<Func<Task>, Task> _invokeUi;
    private readonly Func<CancellationToken, Task> _checkpoint;
    private readonly Func<bool> _waitingForHuman;
    private readonly Func<CancellationToken, Task<bool>> _verifiedRepair;
    /// <summary>
    /// UTC ticks of the last time the UI ran the ping callback; each pulse reads it atomically and
    /// publishes it as the host's UI timestamp.
    /// </summary>
    private long _uiTicks = DateTimeOffset.UtcNow.UtcTicks;
    /// <summary>
    /// 0/1 flag so at most one UI ping is outstanding; a stalled UI leaves the timestamp old
    /// instead of queuing more pings.
    /// </summary>
    private int _pinging;
    private int _registrationAttempts;
    /// <summary>
    /// Set after a successful EnsureRunningAsync; ExitAsync clears it on ReconciledSuccess so the
    /// next pulses check registration again, within the three-attempt limit.
    /// </summary>
    private bool _registrationChecked;
    private string? _error;

    public DateTimeOffset? ErrorAt { get; private set; }
    /// <summary>
    /// Setting Error also stamps ErrorAt with the current UTC time; setting it to null clears
    /// ErrorAt.
    /// </summary>
    public string? Error { get => _error; private set { _error = value; ErrorAt = value is null ? null : DateTimeOffset.UtcNow; } }
    public bool OwnsProfile => _owner is not null;
    public SupervisorRuntime(SupervisionStore store, Func<Func<Task>, Task> invokeUi, Func<CancellationToken, Task> checkpoint,
        Func<bool>? waitingForHuman = null, Func<CancellationToken, Task<bool>>? verifiedRepair = null,
        Func<CancellationToken, Task>? attentionCheckpoint = null)
    {
        _store = store; _invokeUi = invokeUi; _checkpoint = checkpoint;
        // With the defaults the host never reports waiting for a human and a rollback is never
        // treated as verified repaired.
        _waitingForHuman = waitingForHuman ?? (() => false);
        _verifiedRepair = verifiedRepair ?? (_ => Task.FromResult(false));
        // A null stream means another host owns this profile, so all three loop fields become
        // completed tasks and Error is set below.
        _owner = store.TryOwn("host");
        _pulse = _owner is null ? Task.CompletedTask : Task.Run(PulseAsync);
        _checkpoints = _owner is null ? Task.CompletedTask : Task.Run(CheckpointsAsync);
        // The attention loop exists only for the owner and only when a callback was supplied.
        _attention = _owner is null || attentionCheckpoint is null ? Task.CompletedTask : Task.Run(async () =>
        {
            try
            {
                // False means the heartbeat stopped before admitting this host, so the loop never
                // starts.
                if (!await _admitted.Task.WaitAsync(_stop.Token).ConfigureAwait(false)) return;
                while (!_stop.IsCancellationRequested)
                {
                    // A failing callback records only the exception type name; the loop keeps
                    // going after the 15-second delay.
                    try { await attentionCheckpoint(_stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                    catch (Exception ex) { Error = "Goal attention notification failed: " + ex.GetType().Name; }
                    await Task.Delay(TimeSpan.FromSeconds(15), _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        });
        if (_owner is null) Error = "Another app host owns this profile's supervision.";
    }

    /// <summary>
    /// Verifies the running executable before touching state, then, in one update, requires this
    /// instance to still be the recorded host, so it works only after a pulse has written it. The
    /// pin is checked with SupervisorArtifact.Matches before signing fields are added, and a
    /// mismatch throws from inside the update.
    /// </summary>
    public async Task PinCurrentArtifactAsync(CancellationToken ct = default)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("App executable is unknown.");
        var pin = await SupervisorArtifactStartup.VerifyCurrentAsync(exe, ct).ConfigureAwait(false);
        if (_owner is null) throw new InvalidOperationException("Another app owns supervision.");
        await _store.UpdateAsync(s =>
        {
            if (s.Host?.Instance != _instance) throw new InvalidOperationException("Wait for this app heartbeat before activation.");
            var intended = s with { Executable = exe, ExecutableHash = pin.Hash, BundleSealHash = pin.Seal,
                WatchdogExecutable = pin.Watchdog, WatchdogHash = pin.WatchdogHash };
            return SupervisorArtifact.Matches(intended) ? intended with
            {
                SigningIdentifier = pin.Signing?.Identifier, SigningTeam = pin.Signing?.Team
            } : throw new InvalidDataException("The app changed before activation.");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Heartbeat loop: every five seconds it starts a UI ping, writes a fresh host record, and on
    /// the first pass also handles restart fencing, verified repair and pin refresh. Any exception
    /// other than stop cancellation ends it for good with Error set, and the finally releases
    /// waiters with false.
    /// </summary>
    private async Task PulseAsync()
    {
        using var process = Process.GetCurrentProcess();
        var exe = Environment.ProcessPath;
        var first = true;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Fire-and-forget; the ping's result reaches state only through _uiTicks on a
                // later pulse.
                if (Interlocked.CompareExchange(ref _pinging, 1, 0) == 0) _ = PingAsync();
                var state = await _store.UpdateAsync(current =>
                {
                    // On the first pulse the recorded host may be a predecessor or the "starting-"
                    // placeholder, so the instance check is skipped; later, any other instance
                    // stops the heartbeat.
                    if (!first && current.Host?.Instance != _instance)
                        throw new InvalidOperationException("Supervision host ownership changed.");
                    // Non-null only after AuthorizeRestartAsync admitted this process; the first
                    // pulse then demands the same generation, installed mode and no exit.
                    var generation = SupervisorWatchdog.RecoveryGeneration;
                    if (first && generation.HasValue && (current.Generation != generation.Value ||
                        current.Mode != SupervisionMode.Installed || current.Exit != SupervisorExit.None))
                        throw new UnauthorizedAccessException("The watchdog startup was superseded by a newer control.");
                    var ui = Interlocked.Read(ref _uiTicks);
                    // Sequence continues from the previous host record, e.g. 41 becomes 42.
                    var host = new SupervisorHost(_instance, process.Id, process.StartTime.ToUniversalTime().Ticks, exe!,
                        DateTimeOffset.UtcNow, new DateTimeOffset(ui, TimeSpan.Zero), (current.Host?.Sequence ?? 0) + 1)
                    { WaitingForHuman = _waitingForHuman() };
                    // The first pulse drops RestartToken and, only when not a watchdog restart,
                    // turns ReadyForRelaunch back into None; later pulses keep both values.
                    return SupervisionPolicy.RecordPulse(current, host, first) with
                    {
                        Exit = first && !generation.HasValue && current.Exit == SupervisorExit.ReadyForRelaunch ? SupervisorExit.None : current.Exit,
                        RestartToken = first ? null : current.RestartToken
                    };
                }, _stop.Token).ConfigureAwait(false);
                // Only on the first pulse with Rollback recorded and the repair callback
                // confirming: the app re-pins itself and records ReconciledSuccess.
                var verified = first && state.Exit == SupervisorExit.Rollback && await _verifiedRepair(_stop.Token).ConfigureAwait(false);
                if (verified) { await PinCurrentArtifactAsync(_stop.Token).ConfigureAwait(false); await ExitAsync(SupervisorExit.ReconciledSuccess, _stop.Token).ConfigureAwait(false); }
                // Installed, no exit, but the pin no longer matches: refresh it, record a failure
                // as Error, then re-read so the registration check below sees the refreshed pin.
                if (first && state.Mode == SupervisionMode.Installed && state.Exit == SupervisorExit.None && !SupervisorArtifact.Matches(state))
                {
                    try { await SupervisorArtifactStartup.RefreshAsync(_store, _instance, exe!, _stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (_stop.IsCancellationRequested) { throw; }
                    catch (Exception ex) { Error = "Installed app verification failed: " + ex.GetType().Name; }
                    state = await _store.ReadAsync(_stop.Token).ConfigureAwait(false);
                }
                // Admission follows the first pulse whether or not the refresh succeeded.
                first = false; _admitted.TrySetResult(true);
                // This happens only after the integrity-verified host admits visible coding work.
                if (!_registrationChecked && _registrationAttempts < 3 && state.Mode == SupervisionMode.Installed &&
                    state.Exit == SupervisorExit.None && state.WatchdogRegistered && SupervisorArtifact.Matches(state) &&
                    Interlocked.CompareExchange(ref _registering, 1, 0) == 0)
                    _registration = Task.Run(async () =>
                    {
                        try
                        {
                            _registrationAttempts++;
                            // The profile directory is taken as the parent of the supervision
                            // store directory.
                            await WatchdogRegistration.EnsureRunningAsync(exe!, Path.GetDirectoryName(_store.DirectoryPath), _stop.Token).ConfigureAwait(false);
                            _registrationChecked = true;
                        }
                        catch (Exception ex) { Error = "Watchdog registration needs attention: " + ex.GetType().Name; }
                        finally { Interlocked.Exchange(ref _registering, 0); }
                    });
                // The delay uses the stop token, so disposal ends the loop through the
                // cancellation filter.
                await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { Error = "Supervisor heartbeat held: " + ex.Message; }
        finally { _admitted.TrySetResult(false); }
    }

    /// <summary>
    /// Queues a callback through _invokeUi that stamps _uiTicks; WaitAsync lets shutdown stop
    /// waiting on a hung UI, and the finally always frees the ping slot.
    /// </summary>
    private async Task PingAsync()
    {
        try
        {
            await _invokeUi(() => { Interlocked.Exchange(ref _uiTicks, DateTimeOffset.UtcNow.UtcTicks); return Task.CompletedTask; })
                .WaitAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { Error = "UI acknowledgment failed: " + ex.Message; }
        finally { Interlocked.Exchange(ref _pinging, 0); }
    }

    /// <summary>Publishes only checkpoints of the owning process; the watchdog never runs an agent in UI.</summary>
    private async Task CheckpointsAsync()
    {
        try
        {
            // Returns without any checkpoint if the heartbeat ended before admission.
            if (!await _admitted.Task.WaitAsync(_stop.Token).ConfigureAwait(false)) return;
            while (!_stop.IsCancellationRequested)
            {
                // A failing checkpoint is recorded with its message and retried after 15 seconds;
                // only stop cancellation ends the loop.
                try { await _checkpoint(_stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch (Exception ex) { Error = "Supervisor checkpoint held: " + ex.Message; }
                await Task.Delay(TimeSpan.FromSeconds(15), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// The update is refused when another instance is host, IntentionalClose meets a pending
    /// Rollback, ReconciledSuccess arrives with no Rollback pending, or Rollback arrives unless
    /// ReconciledSuccess is recorded. Example: Exit=Rollback with reason ReconciledSuccess writes
    /// the new exit and clears both tokens. The result is true only when the stored state then
    /// shows this instance with the requested exit.
    /// </summary>
    public async Task<bool> ExitAsync(SupervisorExit reason, CancellationToken ct = default)
    {
        var state = await _store.UpdateAsync(s => s.Host?.Instance != _instance ||
            // Never allow stale cleanup to reconcile a still-pending installation.
            reason == SupervisorExit.IntentionalClose && s.Exit == SupervisorExit.Rollback ||
            // Before verification, a new app may fail only toward rollback; cleanup cannot erase that fact.
            reason == SupervisorExit.ReconciledSuccess && s.Exit != SupervisorExit.Rollback ||
            reason == SupervisorExit.Rollback && s.Exit != SupervisorExit.ReconciledSuccess ? null :
            SupervisionPolicy.Event(s with { Exit = reason, RestartToken = null, StartupToken = null },
                reason == SupervisorExit.IntentionalClose ? "The app was intentionally closed; watchdog restart is suspended." :
                reason == SupervisorExit.ReconciledSuccess ? "Verified app startup acknowledged; supervision is running." :
                "The repair helper owns installation.", DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        // Runs on the returned state even when the update was refused, so any reason but
        // ReconciledSuccess suspends a recorded watchdog registration.
        if (reason != SupervisorExit.ReconciledSuccess && state.WatchdogRegistered) await WatchdogRegistration.SuspendAsync(Path.GetDirectoryName(_store.DirectoryPath), ct).ConfigureAwait(false);
        if (reason == SupervisorExit.ReconciledSuccess) _registrationChecked = false;
        return state.Host?.Instance == _instance && state.Exit == reason;
    }

    /// <summary>
    /// Cancels first so each loop leaves through its cancellation filter, awaits any registration
    /// task, and always releases the owner lock and token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await Task.WhenAll(_pulse, _checkpoints, _attention).ConfigureAwait(false); await _registration.ConfigureAwait(false); }
        finally { _owner?.Dispose(); _stop.Dispose(); }
    }
}

/// <summary>OS-native restart path. Managed MileVan code decides policy but does not own process control.</summary>
public sealed class SupervisorWatchdog(SupervisionStore store, Func<bool> installationOwned)
{
    /// <summary>Admits a restarted host only from a started watchdog with its single-use token.</summary>
    public static long? RecoveryGeneration { get; private set; }

    /// <summary>
    /// Admits a restart only when generation parses, the profile is absolute with a state file, and
    /// state shows this generation and token, no exit, installed mode, and a "starting-" host that
    /// is exactly this process with a matching pin. Clearing StartupToken makes the token
    /// single-use; success sets the static RecoveryGeneration read by the first pulse.
    /// </summary>
    public static async Task<bool> AuthorizeRestartAsync(string profile, string? generation, string? token, CancellationToken ct = default)
    {
        if (!long.TryParse(generation, out var expected) || string.IsNullOrWhiteSpace(token) ||
            !Path.IsPathFullyQualified(profile) ||
            !File.Exists(Path.Combine(profile, "supervision", "state.json"))) return false;
        var store = new SupervisionStore(MileVanDataPaths.OpenExisting(profile), true);
        var ok = false;
        await store.UpdateAsync(s =>
        {
            if (s.Generation != expected || s.StartupToken != token || s.Exit != SupervisorExit.None ||
                s.Mode != SupervisionMode.Installed || s.Host?.Instance != "starting-" + token ||
                s.Host.ProcessId != Environment.ProcessId || !ExactProcess(s.Host) || !SupervisorArtifact.Matches(s))
                return null;
            ok = true; return s with { StartupToken = null };
        }, ct).ConfigureAwait(false);
        if (ok) RecoveryGeneration = expected;
        return ok;
    }

    /// <summary>
    /// Matches PID, UTC start ticks and executable together; an inspection that can decide neither
    /// match nor mismatch throws IOException instead of guessing.
    /// </summary>
    public static bool ExactProcess(SupervisorHost host)
    {
        using var inspection = ExactProcessIdentityInspector.Inspect(new(host.ProcessId, new(host.StartTimeUtcTicks, DateTimeKind.Utc), host.Executable));
        return inspection.State switch
        {
            ExactProcessInspectionState.Match => true,
            ExactProcessInspectionState.Missing or ExactProcessInspectionState.Mismatch => false,
            _ => throw new IOException("The process identity could not be verified; recovery is held.")
        };
    }

    /// <summary>
    /// Builds a fresh engine with native process control for every tick.
    /// </summary>
    public Task TickAsync(CancellationToken ct = default) => new WatchdogEngine(store, new NativeProcessControl(Path.GetDirectoryName(store.DirectoryPath)!), installationOwned, null).TickAsync(ct);

    /// <summary>The native launcher always exits with its bounded start budget; never wait forever for descendants.</summary>
    internal static string CompleteLauncher(Process launcher, int timeoutMilliseconds = 5_000)
    {
        // Waits up to the timeout; on expiry it kills, waits one more second for reported
        // termination, then throws either way, so a timed-out launcher never yields a PID.
        // Otherwise it returns trimmed standard output.
        if (!launcher.WaitForExit(timeoutMilliseconds))
        {
            try { launcher.Kill(); }
            // It may exit after the deadline but before the kill; treat that as a completed bounded attempt.
            catch (InvalidOperationException) when (launcher.HasExited) { }
            finally
            {
                // Wait until termination is actually reported; the caller still holds the visible startup fence until
                // exact post-start process evidence is durably admitted.
                if (!launcher.WaitForExit(1_000))
                    throw new IOException("The owned app launcher did not exit after termination; startup remains fenced.");
            }
            throw new IOException("The app launcher timed out; an uncertain child remains fenced.");
        }
        return launcher.StandardOutput.ReadToEnd().Trim();
    }

    /// <summary>True while an installation transaction still owns the worktree.</summary>
    internal static bool InstallationInProgress(string path)
    {
        // A missing file means no installation; unparseable JSON, a non-object root, or read
        // errors count as in progress. Example: inProgress false, finishedUtc a parseable date
        // string and buildExitCode 0 returns false; dropping buildExitCode returns true.
        if (!File.Exists(path)) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return true;
            if (document.RootElement.TryGetProperty("inProgress", out var pending) &&
                pending.ValueKind != System.Text.Json.JsonValueKind.False) return true;
            return !document.RootElement.TryGetProperty("finishedUtc", out var finished) ||
                finished.ValueKind != System.Text.Json.JsonValueKind.String || !finished.TryGetDateTime(out _) ||
                !document.RootElement.TryGetProperty("buildExitCode", out var exit) || !exit.TryGetInt32(out _);
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { return true; }
    }

    /// <summary>Macro entry point that cannot throw through process boundaries or trust caller cancellation.</summary>
    public static async Task<int> RunSafeAsync(string profile)
    {
        // Any failure is reported by exception type only and turned into exit code 2.
        try { return await RunAsync(profile).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Supervisor watchdog held: " + ex.GetType().Name);
            return 2;
        }
    }

    public static async Task<int> RunAsync(string profile, CancellationToken ct = default)
    {
        // Quietly exits 0 for a relative profile or one without supervision state.
        if (!Path.IsPathFullyQualified(profile) || !File.Exists(Path.Combine(profile, "supervision", "state.json"))) return 0;
        var paths = MileVanDataPaths.OpenExisting(profile);
        var store = new SupervisionStore(paths, true);
        FileStream? single;
        // Polls every two seconds for the single watchdog slot and gives up with 0 if supervision
        // is disabled meanwhile.
        while ((single = store.TryOwn("watchdog")) is null)
        {
            if ((await store.ReadAsync(ct).ConfigureAwait(false)).Mode == SupervisionMode.Disabled) return 0;
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
        using var guard = single;
        using var self = Process.GetCurrentProcess();
        var selfExe = Environment.ProcessPath!;
        var admitted = await store.ReadAsync(ct).ConfigureAwait(false);
        // Only the pinned watchdog binary with a matching artifact pin continues.
        if (admitted.WatchdogExecutable != selfExe || !SupervisorArtifact.Matches(admitted)) return 0;
        // Catch only an already-visible seal failure before restart; durable claim validates the same admitted pin.
        await SupervisorArtifact.VerifyAsync(admitted.Executable, ct).ConfigureAwait(false);
        // Re-evaluated on each call, so the relaunch file is read afresh whenever the engine asks.
        bool InstallOwned() => InstallationInProgress(Path.Combine(paths.SelfImprovementDirectory, "relaunch.json"));
        var watchdog = new SupervisorWatchdog(store, InstallOwned);
        // Returns null when the watchdog pin changed; otherwise stamps WatchdogGeneration and a
        // watchdog host record with this process's identity and sequence 0.
        SupervisionState mark(SupervisionState s) => s.WatchdogExecutable != selfExe || s.WatchdogHash != admitted.WatchdogHash ? null :
            s with { WatchdogGeneration = s.Generation, WatchdogHost = new("watchdog", self.Id,
                self.StartTime.ToUniversalTime().Ticks, selfExe, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 0) };
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var state = await store.ReadAsync(ct).ConfigureAwait(false);
                // Rechecked every iteration; a changed pin ends this watchdog with 0.
                if (state.WatchdogExecutable != selfExe || !SupervisorArtifact.Matches(state)) return 0;
                await store.UpdateAsync(mark, ct).ConfigureAwait(false);
                await watchdog.TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // A contended read/write is retried on the next interval; no fallback process is created here.
                try { await store.UpdateAsync(s => SupervisionPolicy.Event(s, "Watchdog held: " + ex.GetType().Name, DateTimeOffset.UtcNow), ct).ConfigureAwait(false); }
                catch (Exception) { }
            }
            // Stops once supervision is disabled or any exit is recorded; read failures here are
            // ignored and retried after the delay.
            try { var state = await store.ReadAsync(ct).ConfigureAwait(false); if (state.Mode == SupervisionMode.Disabled || state.Exit != SupervisorExit.None) break; }
            catch (Exception) { }
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }
        return 0;
    }

    /// <summary>
    /// Native process operations handed to WatchdogEngine, all keyed on exact process identity.
    /// </summary>
    private sealed class NativeProcessControl(string profile) : ISupervisedProcessControl
    {
        public bool IsExactProcessAlive(SupervisorHost host) => ExactProcess(host);
        public bool ArtifactMatches(SupervisionState state) => SupervisorArtifact.Matches(state);
        public Task VerifyArtifactAsync(string executable, CancellationToken ct) => SupervisorArtifact.VerifyAsync(executable, ct);
        public void StopExact(SupervisorHost host)
        {
            if (!ExactProcess(host)) return;
            using var process = Process.GetProcessById(host.ProcessId);
            // The start time is compared again after opening the process, so a reused PID with a
            // different start is not killed.
            if (process.StartTime.ToUniversalTime().Ticks == host.StartTimeUtcTicks) process.Kill();
        }
        public SupervisorHost StartExact(SupervisionState state, string token)
        {
            // Restart is only supported on macOS; elsewhere the start throws.
            if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Installed recovery is verified on macOS.");
            // Bash without profile or rc files runs the executable ("milevan-supervisor" becomes
            // $0) in the background with stdio on /dev/null and prints the child PID.
            var info = new ProcessStartInfo("/bin/bash")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(state.Executable)!
            };
            // Pass the pinned path positionally; never interpolate an on-disk path into shell syntax.
            foreach (var arg in new[] { "--noprofile", "--norc", "-c",
                "\"$@\" </dev/null >/dev/null 2>&1 & child=$!; printf '%s\\n' \"$child\"",
                "milevan-supervisor", state.Executable })
                info.ArgumentList.Add(arg);
            // Removes variables bash reads at startup or for functions and tracing, so inherited
            // values do not change how the launcher shell runs.
            foreach (var key in info.Environment.Keys.Where(k =>
                          k.StartsWith("BASH_FUNC_", StringComparison.Ordinal) ||
                          k is "BASH_ENV" or "BASHOPTS" or "ENV" or "PS4" or "SHELLOPTS" or
                          "BASH_XTRACEFD" or "CDPATH" or "GLOBIGNORE").ToArray())
                info.Environment.Remove(key);
            // The child receives the profile, the generation in invariant digits and the
            // single-use token.
            info.Environment["MILEVAN_HOME"] = profile;
            info.Environment["MILEVAN_SUPERVISOR_RESTART"] = state.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture);
            info.Environment["MILEVAN_SUPERVISOR_TOKEN"] = token;
            using var launcher = Process.Start(info) ?? throw new IOException("The exact installed app could not restart.");
            var line = CompleteLauncher(launcher);
            // A non-zero launcher exit or a non-numeric output line throws.
            if (launcher.ExitCode != 0 || !int.TryParse(line, out var pid)) throw new IOException("The app launcher did not provide an exact process identity.");
            // Up to 100 checks 10 ms apart until the PID's main module is the pinned path; the
            // returned "starting-" host is the form AuthorizeRestartAsync requires.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                using var candidate = Process.GetProcessById(pid);
                if (candidate.MainModule?.FileName == state.Executable)
                    return new("starting-" + token, candidate.Id, candidate.StartTime.ToUniversalTime().Ticks, state.Executable,
                        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 0);
                Thread.Sleep(10);
            }
            throw new IOException("The launched process does not match the pinned app; startup remains fenced.");
        }
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SydeTor.Agent.Procedures;
using SydeTor.Coding.Projects;

namespace MileVan.Hosting.Projects;

/// <summary>
/// Runs apps from their launch plan (<see cref="CodingAppLaunchFile"/>) on this computer: one run per app at a
/// time (held by the run lease), output kept in the data folder's <c>app-runs</c>, an http app ready once its
/// loopback address answers. A plan that once became ready is recorded in the procedure store, so a later run
/// of the same plan shows as saved launch steps.
/// </summary>
public sealed class CodingAppRuntime(FileAppProcedureStore procedures, string rootDirectory, Func<string, IDisposable> acquireRunLease)
{
    private static readonly HttpClient Probe = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(2) };
    private readonly ConcurrentDictionary<string, CodingAppRunStatus> _status = new();
    private readonly ConcurrentDictionary<string, PreviewProcess> _running = new();

    /// <summary>Raised whenever a run's status changes.</summary>
    public event Action? Changed;

    /// <summary>The status of app <paramref name="id"/>.</summary>
    public CodingAppRunStatus Status(string id)
        => _status.GetValueOrDefault(id) ?? new CodingAppRunStatus(CodingAppRunState.Stopped, "Not running.");

    /// <summary>Whether app <paramref name="id"/> is starting or running.</summary>
    public bool IsBusy(string id) => Status(id).State is CodingAppRunState.Starting or CodingAppRunState.Running;

    /// <summary>
    /// Starts <paramref name="app"/> from its launch plan; with <paramref name="approvedPlan"/>, only when the plan
    /// is still that text. <paramref name="permission"/> runs right before the process starts. Failures end in
    /// the status, not in the task.
    /// </summary>
    public async Task StartAsync(CodingAppProject app, string? approvedPlan = null, Func<CancellationToken, Task>? permission = null)
    {
        lock (_status)
        {
            if (IsBusy(app.Id)) return;
            _status[app.Id] = new(CodingAppRunState.Starting, "Starting…");
        }
        Changed?.Invoke();
        try
        {
            var process = await LaunchAsync(app, approvedPlan, permission ?? (_ => Task.CompletedTask), null, CancellationToken.None).ConfigureAwait(false);
            _running[app.Id] = process;
            Set(app.Id, new(CodingAppRunState.Running, process.Url is { } url ? "Running at " + url : "Running.", process.Url?.ToString(), process.Replayed));
            _ = process.Completion.ContinueWith(async _ =>
            {
                if (!_running.TryRemove(new(app.Id, process))) return;
                var code = process.ExitCode;
                if (code == 0 && process.Url is null && !process.Stopped) await RememberAsync(app.Id, process.PlanHash).ConfigureAwait(false);
                Set(app.Id, process.Stopped ? new(CodingAppRunState.Stopped, "Stopped.")
                    : code == 0 ? new(CodingAppRunState.Completed, "Finished.", null, process.Replayed)
                    : new(CodingAppRunState.Failed, $"The app exited with code {code}. Its output is in {process.LogPath}."));
            }, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            Set(app.Id, new(CodingAppRunState.Failed, e.Message));
        }
    }

    /// <summary>Stops app <paramref name="id"/> and its child processes.</summary>
    public async Task StopAsync(string id)
    {
        if (_running.TryRemove(id, out var process)) await process.StopAsync().ConfigureAwait(false);
        if (_status.ContainsKey(id)) Set(id, new(CodingAppRunState.Stopped, "Stopped."));
    }

    /// <summary>
    /// Starts the http launch plan of a task's preview (<paramref name="project"/>'s folder), only while it is
    /// still <paramref name="approvedPlan"/>; <paramref name="authorize"/> runs right before the process starts.
    /// The caller owns the returned process and stops it.
    /// </summary>
    public Task<PreviewProcess> LaunchPreviewAsync(CodingAppProject project, string approvedPlan, Func<CancellationToken, Task> authorize, CancellationToken ct)
        => LaunchAsync(project, approvedPlan, authorize, "http", ct);

    private async Task<PreviewProcess> LaunchAsync(CodingAppProject app, string? approvedPlan, Func<CancellationToken, Task> authorize, string? readyWhen, CancellationToken ct)
    {
        var plan = CodingAppLaunchFile.Read(app.Root) ?? throw new InvalidOperationException("Set up how this app runs first.");
        var planText = JsonSerializer.Serialize(plan, CodingAppLaunchFile.Json);
        if (approvedPlan is not null && approvedPlan != planText)
            throw new InvalidOperationException("The launch plan changed. Review it again before running.");
        if (readyWhen is not null && plan.ReadyWhen != readyWhen)
            throw new InvalidOperationException("The launch plan needs an HTTP preview address.");
        var planHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(planText))).ToLowerInvariant();
        var history = await procedures.GetAsync(new AgentProcedureKey("apps", app.Id, "launch"), ct).ConfigureAwait(false);
        var replayed = history?.Revisions.Contains(planHash) == true;

        var lease = acquireRunLease(app.Id);
        PreviewProcess? started = null;
        try
        {
            var port = FreePort().ToString(System.Globalization.CultureInfo.InvariantCulture);
            string Fill(string text) => text.Replace("{port}", port, StringComparison.Ordinal);
            var info = new ProcessStartInfo(Fill(plan.Command))
            {
                WorkingDirectory = plan.WorkingDirectory is { } folder ? CodingAppPaths.Within(app.Root, folder) : CodingAppPaths.Normalize(app.Root),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            foreach (var argument in plan.Arguments) info.ArgumentList.Add(Fill(argument));
            info.Environment["PORT"] = port;
            foreach (var (name, value) in plan.Environment ?? new Dictionary<string, string>()) info.Environment[name] = Fill(value);
            var logs = Path.Combine(rootDirectory, "app-runs");
            Directory.CreateDirectory(logs);
            var logPath = Path.Combine(logs, app.Id + ".log");
            var url = plan.ReadyWhen == "http" ? new Uri(Fill(plan.Url!)) : null;

            await authorize(ct).ConfigureAwait(false);
            var process = Process.Start(info) ?? throw new InvalidOperationException("The app's command could not start.");
            started = new PreviewProcess(process, lease, url, logPath, replayed, planHash);
            if (url is not null)
            {
                await started.WaitUntilAnswersAsync(TimeSpan.FromSeconds(plan.TimeoutSeconds), ct).ConfigureAwait(false);
                await RememberAsync(app.Id, planHash).ConfigureAwait(false);
            }
            return started;
        }
        catch
        {
            if (started is not null) await started.StopAsync().ConfigureAwait(false);
            else lease.Dispose();
            throw;
        }
    }

    /// <summary>Records that the plan <paramref name="planHash"/> of app <paramref name="id"/> ran as it should.</summary>
    private async Task RememberAsync(string id, string planHash)
    {
        var key = new AgentProcedureKey("apps", id, "launch");
        var history = await procedures.GetAsync(key).ConfigureAwait(false);
        if (history?.Revisions.Contains(planHash) == true) return;
        await procedures.CompareExchangeAsync(key, history?.Version ?? 0,
            new AgentProcedureHistory(key, (history?.Version ?? 0) + 1, [.. history?.Revisions ?? [], planHash])).ConfigureAwait(false);
    }

    private void Set(string id, CodingAppRunStatus status)
    {
        _status[id] = status;
        Changed?.Invoke();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A started app process: its launch, loopback address, output log and exit. Holding it holds the app's run
    /// lease; <see cref="StopAsync"/> ends the process tree and releases the lease.
    /// </summary>
    public sealed class PreviewProcess
    {
        private readonly Process _process;
        private readonly IDisposable _lease;
        private readonly StreamWriter _log;
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _stopped;

        internal PreviewProcess(Process process, IDisposable lease, Uri? url, string logPath, bool replayed, string planHash)
        {
            (_process, _lease, Url, LogPath, Replayed, PlanHash) = (process, lease, url, logPath, replayed, planHash);
            ProcessId = process.Id;
            ProcessStartedUtc = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            _log = new StreamWriter(logPath, append: false) { AutoFlush = true };
            process.OutputDataReceived += (_, e) => Write(e.Data);
            process.ErrorDataReceived += (_, e) => Write(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Close();
            _ = WatchAsync();
        }

        /// <summary>This launch.</summary>
        public Guid Invocation { get; } = Guid.NewGuid();

        public int ProcessId { get; }

        public DateTimeOffset ProcessStartedUtc { get; }

        /// <summary>The app's loopback address (http plans), else null.</summary>
        public Uri? Url { get; }

        /// <summary>The loopback endpoint that answered the readiness probe.</summary>
        public string? ListenerId { get; private set; }

        /// <summary>When it first answered.</summary>
        public DateTimeOffset? ListenerStartedUtc { get; private set; }

        /// <summary>Where the app's output goes.</summary>
        public string LogPath { get; }

        /// <summary>Whether this plan had become ready in an earlier run.</summary>
        public bool Replayed { get; }

        /// <summary>Completes when the process exits.</summary>
        public Task Completion => _exited.Task;

        internal bool Stopped => _stopped != 0;

        internal string PlanHash { get; }

        internal int? ExitCode => _process.HasExited ? _process.ExitCode : null;

        /// <summary>Throws when the app has exited or was stopped.</summary>
        public void Check()
        {
            if (_stopped != 0 || Completion.IsCompleted)
                throw new InvalidOperationException("The preview app stopped. Check its output and start the preview again.");
        }

        internal async Task WaitUntilAnswersAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            while (true)
            {
                if (Completion.IsCompleted)
                    throw new InvalidOperationException($"The app exited before {Url} answered. Its output is in {LogPath}.");
                try
                {
                    using var response = await Probe.GetAsync(Url!, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                    ListenerId = Url!.Authority;
                    ListenerStartedUtc = DateTimeOffset.UtcNow;
                    return;
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) when (!limit.IsCancellationRequested) { }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException($"{Url} did not answer within {timeout.TotalSeconds:0} seconds. The app's output is in {LogPath}.");
                }
                await Task.WhenAny(Completion, Task.Delay(250, limit.Token)).ConfigureAwait(false);
            }
        }

        /// <summary>Ends the process tree and releases the run lease; later calls do nothing.</summary>
        public async Task StopAsync()
        {
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            try
            {
                if (!_process.HasExited) _process.Kill(entireProcessTree: true);
                await Completion.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception) { }
            finally { _lease.Dispose(); }
        }

        private void Write(string? line)
        {
            if (line is null) return;
            lock (_log) _log.WriteLine(line);
        }

        private async Task WatchAsync()
        {
            await _process.WaitForExitAsync().ConfigureAwait(false);
            lock (_log) _log.Dispose();
            _exited.TrySetResult();
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MileVan.Hosting.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Scheduling;

namespace MileVan.Hosting.Scheduling;

/// <summary>
/// Holds a scheduled turn's runner for as long as the scheduler needs it. A scheduler
/// run lasts until its turn finishes — not until <c>StartRunAsync</c> returns, which it
/// does as soon as the turn has been sent — so releasing synchronously would close the
/// runner while the turn was still running.
/// </summary>
public sealed class ScheduledRunnerLease
{
    private readonly Func<ValueTask> _release;
    private int _released;

    public ScheduledRunnerLease(ConversationRunner runner, Func<ValueTask> release)
    {
        _release = release;
        Runner = runner;
    }

    public ConversationRunner Runner { get; }

    /// <summary>
    /// The exchange lets only the first caller run the release delegate; repeat calls finish at
    /// once, so double release from the handler and the failure path is harmless.
    /// </summary>
    public ValueTask ReleaseAsync() =>
        Interlocked.Exchange(ref _released, 1) == 0 ? _release() : ValueTask.CompletedTask;
}

/// <summary>The real scheduled-run surface that <see cref="SydeTor.Coding.Scheduling.ScheduleCoordinator"/> drives.</summary>
public sealed class MileVanScheduledRunHost : IScheduledRunHost
{
    private readonly WorkspaceSessionCatalog _sessions;
    private readonly AppPreferencesStore _preferences;
    private readonly IScheduledRunWorkspaces _workspaces;
    private readonly TimeProvider? _time;

    public MileVanScheduledRunHost(
        WorkspaceSessionCatalog sessions,
        AppPreferencesStore preferences,
        IScheduledRunWorkspaces workspaces,
        TimeProvider? time = null)
    {
        _sessions = sessions;
        _preferences = preferences;
        _workspaces = workspaces;
        _time = time;
    }

    public static string SessionTitle(string title, DateTime firedUtc, TimeZoneInfo? zone = null)
    {
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(firedUtc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
        // For example, "Nightly" fired at 14:05 local on March 3 gives "⏱ Nightly — Mar 3, 14:05".
        return $"⏱ {title} — {local:MMM d, HH:mm}";
    }

    public async Task<ScheduledRunHandle> StartRunAsync(
        ScheduledRunRequest request, CancellationToken ct)
    {
        if (!Directory.Exists(request.RepositoryRoot))
        {
            throw new DirectoryNotFoundException(
                "The repository folder does not exist: " + request.RepositoryRoot);
        }

        AppPreferences prefs = _preferences.Current;
        string? lane = request.Lane ?? prefs.DefaultLane;
        // The preferred default model only applies when the default lane is used too; an explicit
        // request lane without a model gets no model.
        string? model = request.Model
                        ?? ((request.Lane is null && prefs.DefaultLane is not null)
                            ? prefs.DefaultModel
                            : null);

        // A request with no fire time is stamped with the current time, from the injected clock
        // when there is one.
        DateTime fired = request.FiredUtc == default
            ? (_time ?? TimeProvider.System).GetUtcNow().UtcDateTime
            : request.FiredUtc;

        WorkspaceSessionInfo session = await _sessions.CreateAsync(
                request.RepositoryRoot,
                SessionTitle(request.Title, fired),
                lane,
                ct,
                model: model,
                environment: null,
                preferDedicatedRuntime: null,
                dedicatedWhenAvailable: null)
            .ConfigureAwait(false);
        // Marked temporary straight after creation, before any runner opens it.
        await _sessions.SetTemporaryAsync(session.Id, temporary: true, ct).ConfigureAwait(false);

        ScheduledRunnerLease lease = await _workspaces
            .AcquireAsync(request.RepositoryRoot, session.Id, ct).ConfigureAwait(false);
        ConversationRunner runner = lease.Runner;

        var completion = new TaskCompletionSource<ScheduledRunResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The event fires once per turn; the runner is released only once no further
        // turn is running or queued to run under this lease.
        void OnFinished(TurnResult result)
        {
            // Only the first finished turn decides the scheduled outcome; later turns on the same
            // lease find the result already set.
            completion.TrySetResult(Outcome(result));
            // The same runner may already be on its next turn, or hold unpaused queued messages;
            // releasing now would dispose it under that turn. A paused queue does not hold the
            // lease.
            if (runner.IsRunning || (runner.QueuedMessages.Count > 0 && !runner.QueuePaused))
            {
                // More turns are still to run under this same lease; releasing here
                // would close the runner under the turn that is about to start.
                return;
            }
            runner.TurnFinished -= OnFinished;
            // Released off the event thread, so disposing the runner never runs inside its own
            // TurnFinished callback.
            _ = Task.Run(async () => await lease.ReleaseAsync().ConfigureAwait(false));
        }
        runner.TurnFinished += OnFinished;

        bool sent = runner.TrySend(
            request.Prompt,
            lane,
            prefs.Mode,
            prefs.HandOffOnRefusal,
            model,
            attachments: null,
            origin: TurnOrigin.Scheduled(request.ScheduleId, request.AllowNativeLanes));

        if (!sent)
        {
            // Unhooked before release so a failed send cannot trigger a second, racing release
            // from the handler.
            runner.TurnFinished -= OnFinished;
            await lease.ReleaseAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The scheduled session could not start its turn.");
        }
        return new ScheduledRunHandle(session.Id, completion.Task);
    }

    internal static ScheduledRunResult Outcome(TurnResult result)
    {
        if (result.Cancelled)
            return new ScheduledRunResult(ScheduleRunOutcome.Cancelled, "Stopped before it finished.");
        if (result.Error is not null)
        {
            string message = result.Error;
            // Messages over 300 characters are cut to 297 plus "...", so the result is exactly
            // 300.
            return new ScheduledRunResult(
                ScheduleRunOutcome.Failed,
                message.Length <= 300 ? message : message[..297] + "...");
        }
        return result.Completed
            ? new ScheduledRunResult(ScheduleRunOutcome.Succeeded)
            : new ScheduledRunResult(ScheduleRunOutcome.Failed, "The run ended without completing.");
    }
}

/// <summary>Seam over the real scheduled workspace pool, faked in tests.</summary>
public interface IScheduledRunWorkspaces
{
    Task<ScheduledRunnerLease> AcquireAsync(string repositoryRoot, string sessionId, CancellationToken ct);
}

/// <summary>
/// Dedicated runners for scheduled sessions, pooled per repository. A scheduled run
/// would otherwise swap a different session into the live workspace underneath the
/// user, so it gets its own runner and its own workspace host.
/// </summary>
public sealed class ScheduledRunWorkspaces : IScheduledRunWorkspaces, IConversationRunnerSource, IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Pooled> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ConversationRunner> _runners =
        new(StringComparer.Ordinal);
    private readonly Func<string, string, CancellationToken, Task<ConversationRunner>> _openInCurrentWorkspace;
    private readonly Func<string, CancellationToken, Task<WorkspaceHost>> _createBackgroundWorkspace;
    private bool _disposed;

    public ScheduledRunWorkspaces(
        Func<string, string, CancellationToken, Task<ConversationRunner>> openInCurrentWorkspace,
        Func<string, CancellationToken, Task<WorkspaceHost>> createBackgroundWorkspace)
    {
        _openInCurrentWorkspace = openInCurrentWorkspace;
        _createBackgroundWorkspace = createBackgroundWorkspace;
    }

    /// <summary>
    /// Raised when a background runner opens or closes; subscribers re-read
    /// <see cref="TryGetRunner"/> to learn whether anything changed, whatever the cause —
    /// a scheduled fire, retiring a conversation, or closing the repository.
    /// </summary>
    public event Action? Changed;

    public int BackgroundWorkspaceCount
    {
        get
        {
            lock (_gate)
            {
                return _hosts.Count;
            }
        }
    }

    /// <summary>The dedicated runner for an open scheduled conversation, or null once retired.</summary>
    public ConversationRunner? TryGetRunner(string conversationId) =>
        _runners.GetValueOrDefault(conversationId);

    /// <summary>Every dedicated runner that is still open.</summary>
    public IReadOnlyCollection<ConversationRunner> BackgroundRunners => _runners.Values.ToList();

    Task<ConversationRunner?> IConversationRunnerSource.GetRunnerAsync(
        string conversationId, CancellationToken ct) =>
        Task.FromResult(TryGetRunner(conversationId));

    public async Task<ScheduledRunnerLease> AcquireAsync(string repositoryRoot, string sessionId, CancellationToken ct)
    {
        ConversationRunner? current = await _openInCurrentWorkspace(
                repositoryRoot, sessionId, ct)
            .ConfigureAwait(false);
        // The lease is then a no-op, since the live workspace owns this runner and must not have
        // it closed.
        if (current is not null)
        {
            // The live workspace already drives this session; a second runner would open it twice.
            return new ScheduledRunnerLease(current, static () => ValueTask.CompletedTask);
        }

        string key = Normalize(repositoryRoot);
        Pooled pooled;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_hosts.TryGetValue(key, out pooled!))
            {
                pooled = new Pooled(new Lazy<Task<WorkspaceHost>>(
                    () => _createBackgroundWorkspace(key, CancellationToken.None)));
                _hosts[key] = pooled;
            }
            // The count goes up under the lock before awaiting, so a concurrent release cannot
            // dispose a host that is still being acquired.
            pooled.References++;
        }

        ConversationRunner runner;
        try
        {
            // WaitAsync cancels only this caller's wait; the shared creation task keeps running.
            WorkspaceHost host = await pooled.Host.Value.WaitAsync(ct).ConfigureAwait(false);
            runner = host.OpenSession(sessionId);
            try
            {
                await runner.LoadHistoryAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await runner.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        catch
        {
            // Any failure while opening gives back the reference taken above, which may dispose
            // the host if no one else holds it.
            await ReleaseHostAsync(key, pooled).ConfigureAwait(false);
            throw;
        }

        _runners[sessionId] = runner;
        Changed?.Invoke();
        return new ScheduledRunnerLease(runner, async () =>
        {
            await runner.DisposeAsync().ConfigureAwait(false);
            // Removes only this exact pair, so a newer runner stored under the same session id is
            // left in place.
            _runners.TryRemove(new KeyValuePair<string, ConversationRunner>(sessionId, runner));
            Changed?.Invoke();
            await ReleaseHostAsync(key, pooled).ConfigureAwait(false);
        });
    }

    private async Task ReleaseHostAsync(string key, Pooled pooled)
    {
        lock (_gate)
        {
            if (--pooled.References > 0)
            {
                return;
            }
            // The pool entry is removed only if it is still this instance; after disposal cleared
            // the map, a later entry under the same key is left alone.
            if (_hosts.TryGetValue(key, out Pooled? current) && ReferenceEquals(current, pooled))
            {
                _hosts.Remove(key);
            }
        }
        await DisposeHostAsync(pooled).ConfigureAwait(false);
    }

    private static async Task DisposeHostAsync(Pooled pooled)
    {
        // A host whose creation never started has nothing to dispose, and touching Value would
        // start it.
        if (!pooled.Host.IsValueCreated)
        {
            return;
        }

        try
        {
            WorkspaceHost host = await pooled.Host.Value.ConfigureAwait(false);
            await host.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private sealed class Pooled
    {
        public Pooled(Lazy<Task<WorkspaceHost>> host)
        {
            Host = host;
        }

        public Lazy<Task<WorkspaceHost>> Host { get; }
        public int References { get; set; }
    }

    private static string Normalize(string path)
    {
        string full = Path.GetFullPath(path);

        // A drive root keeps its trailing separator; e.g. "C:\" stays "C:\" while "C:\repo\"
        // becomes "C:\repo". Keys compare case-insensitively.
        return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public async ValueTask DisposeAsync()
    {
        List<Pooled> hosts;
        lock (_gate)
        {
            // Set under the lock so no acquire can add a host after the snapshot is taken.
            _disposed = true;
            hosts = [.. _hosts.Values];
            _hosts.Clear();
        }

        // Every runner is stopped synchronously first; only then is each one's
        // asynchronous disposal awaited.
        foreach (ConversationRunner runner in _runners.Values)
        {
            runner.Dispose();
        }
        foreach (ConversationRunner runner in _runners.Values)
        {
            await runner.DisposeAsync().ConfigureAwait(false);
        }
        _runners.Clear();
        foreach (Pooled pooled in hosts)
        {
            await DisposeHostAsync(pooled).ConfigureAwait(false);
        }
    }
}

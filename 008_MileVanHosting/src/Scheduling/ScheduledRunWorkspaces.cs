/*
 * Supplies runners for scheduled sessions, preferring the current workspace and otherwise sharing
 * one background WorkspaceHost per repository path. AcquireAsync optionally waits for admission
 * and tries openInCurrentWorkspace first. Failing that, it gets or creates a reference-counted
 * pooled host under _gate, opens and loads the session there, and tracks the runner in _runners.
 * The lease's release disposes the runner, untracks it and drops the host reference, disposing the
 * host when the count reaches zero. DisposeAsync blocks further pooled acquisitions and tears down
 * the tracked runners and hosts.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MileVan.Hosting.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting.Scheduling;

public sealed class ScheduledRunWorkspaces : IScheduledRunWorkspaces, IConversationRunnerSource, IAsyncDisposable
{
    private readonly Func<string, string, CancellationToken, Task<ConversationRunner>> openInCurrentWorkspace;
    private readonly Func<string, CancellationToken, Task<WorkspaceHost>> createBackgroundWorkspace;
    private readonly ILogger<ScheduledRunWorkspaces>? logger;
    private readonly RuntimeWorkAdmission? work;
    private readonly object _gate = new();
    /// <summary>
    /// Keys come from Normalize and compare case-insensitively, so paths that differ only by case
    /// or a trailing separator share one host.
    /// </summary>
    private readonly Dictionary<string, Pooled> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ConversationRunner> _runners = new(StringComparer.Ordinal);
    private bool _disposed;

    public ScheduledRunWorkspaces(
        Func<string, string, CancellationToken, Task<ConversationRunner>> openInCurrentWorkspace,
        Func<string, CancellationToken, Task<WorkspaceHost>> createBackgroundWorkspace,
        ILogger<ScheduledRunWorkspaces>? logger = null,
        RuntimeWorkAdmission? work = null)
        => (this.openInCurrentWorkspace, this.createBackgroundWorkspace, this.logger, this.work) =
            (openInCurrentWorkspace, createBackgroundWorkspace, logger, work);

    public event Action? Changed;

    public int BackgroundWorkspaceCount { get { lock (_gate) return _hosts.Count; } }

    public ConversationRunner? TryGetRunner(string conversationId)
        => _runners.GetValueOrDefault(conversationId);

    public IReadOnlyCollection<ConversationRunner> BackgroundRunners => _runners.Values.ToList();

    public bool HasActiveOrQueuedWork
    {
        get
        {
            // Background shells are counted only for hosts whose creation already succeeded. The
            // IsValueCreated check avoids starting creation just to answer this.
            if (_runners.Values.Any(r => r.HasActiveOrQueuedWork))
                return true;
            lock (_gate)
                return _hosts.Values.Any(p => p.Host.IsValueCreated
                    && p.Host.Value.IsCompletedSuccessfully
                    && p.Host.Value.Result.Services.GetService(typeof(BackgroundShellManager)) is BackgroundShellManager manager
                    && manager.RunningCount > 0);
        }
    }

    Task<ConversationRunner?> IConversationRunnerSource.GetRunnerAsync(string conversationId, CancellationToken ct)
        => Task.FromResult(TryGetRunner(conversationId));

    public async Task<ScheduledRunnerLease> AcquireAsync(
        string repositoryRoot,
        string sessionId,
        CancellationToken ct)
    {
        // The admission reservation covers only acquisition and is disposed in the finally block,
        // not held for the lease's lifetime.
        var reservation = work is { } admission ? await admission.EnterAsync(ct).ConfigureAwait(false) : null;
        try
        {
            if (await openInCurrentWorkspace(repositoryRoot, sessionId, ct).ConfigureAwait(false) is
                { } current)
            {
                // A current-workspace runner is not tracked here, and its release does nothing.
                return new ScheduledRunnerLease(current, () => ValueTask.CompletedTask);
            }

            var key = Normalize(repositoryRoot);
            Pooled pooled;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (!_hosts.TryGetValue(key, out pooled!))
                {
                    // The Lazy ensures one creation per key. It uses CancellationToken.None so one
                    // caller's cancellation cannot abort a host shared with others, while each
                    // caller still stops waiting via WaitAsync(ct).
                    pooled = new Pooled(new Lazy<Task<WorkspaceHost>>(
                        () => createBackgroundWorkspace(key, CancellationToken.None),
                        LazyThreadSafetyMode.ExecutionAndPublication));
                    _hosts[key] = pooled;
                }
                // The reference is taken under the lock before any await, so a concurrent release
                // cannot dispose the host in between.
                pooled.References++;
            }

            ConversationRunner runner;
            try
            {
                var host = await pooled.Host.Value.WaitAsync(ct).ConfigureAwait(false);
                runner = host.OpenSession(sessionId);
                // If history loading fails, the runner is disposed here, and the outer catch then
                // drops the host reference.
                try { await runner.LoadHistoryAsync(ct).ConfigureAwait(false); }
                catch
                {
                    await runner.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
            catch
            {
                // Any failure, including a faulted creation, drops the reference. At zero the
                // entry is removed and disposed, so a later acquire retries creation.
                await ReleaseHostAsync(key, pooled).ConfigureAwait(false);
                throw;
            }
            _runners[sessionId] = runner;
            Changed?.Invoke();
            return new ScheduledRunnerLease(runner, async () =>
            {
                try
                {
                    try { await runner.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception ex) { logger?.LogWarning(ex, "Disposing scheduled session {Session}'s runner failed.", sessionId); }
                }
                finally
                {
                    // Removing by key and value pair leaves a newer runner stored under the same
                    // session id in place.
                    _runners.TryRemove(new(sessionId, runner));
                    Changed?.Invoke();
                    await ReleaseHostAsync(key, pooled).ConfigureAwait(false);
                }
            });
        }
        finally
        {
            reservation?.Dispose();
        }
    }

    private async Task ReleaseHostAsync(string key, Pooled pooled)
    {
        lock (_gate)
        {
            if (--pooled.References > 0) return;
            // The identity check keeps a release from removing an entry that DisposeAsync cleared
            // or a newer pooled host replaced.
            if (_hosts.TryGetValue(key, out var current) && ReferenceEquals(current, pooled))
                _hosts.Remove(key);
        }
        await DisposeHostAsync(pooled).ConfigureAwait(false);
    }

    private static async Task DisposeHostAsync(Pooled pooled)
    {
        // A host that was never created is not forced into existence, and disposal errors are
        // swallowed.
        if (!pooled.Host.IsValueCreated) return;
        try { await (await pooled.Host.Value.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        // A root stays as is ("C:\" keeps its separator), while "C:\repo\" becomes "C:\repo".
        return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private sealed class Pooled(Lazy<Task<WorkspaceHost>> host)
    {
        public Lazy<Task<WorkspaceHost>> Host { get; } = host;
        public int References { get; set; }
    }

    public async ValueTask DisposeAsync()
    {
        List<Pooled> hosts;
        lock (_gate)
        {
            // Setting the flag under the lock makes later pooled acquisitions throw
            // ObjectDisposedException.
            _disposed = true;
            hosts = [.. _hosts.Values];
            _hosts.Clear();
        }
        foreach (var runner in _runners.Values) runner.Dispose();
        foreach (var runner in _runners.Values) await runner.DisposeAsync().ConfigureAwait(false);
        _runners.Clear();
        foreach (var pooled in hosts) await DisposeHostAsync(pooled).ConfigureAwait(false);
    }
}

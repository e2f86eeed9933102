/*
 * Keeps one hosted workspace and conversation runner for each editor task, and each runner
 * publishes desktop controls the editor can drive. OpenAsync either republishes a runner that is
 * already live, here or in the foreground, or prepares a new host and publishes a runner on it.
 * ReloadAsync rebuilds every requested owner after a settings change, and CloseAsync and
 * DisposeAsync tear owners down. All four serialize on one semaphore, while the concurrent maps
 * let Find and the status properties read without it.
 */
using System.Collections.Concurrent;
using SydeTor.Coding;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Tools.BackgroundShell;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.Hosting;

public sealed class EditorTaskOwners : IAsyncDisposable
{
    /// <summary>
    /// Held for a whole open, reload, close or dispose, so these never interleave;
    /// CloseUnderGateAsync assumes its caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds only the owners this class created; CloseUnderGateAsync disposes the runner and host
    /// together.
    /// </summary>
    private readonly ConcurrentDictionary<string, (WorkspaceHost Host, ConversationRunner Runner, BackgroundShellManager? Shells)> _owners = new();
    /// <summary>
    /// Holds every task id opened and not closed, including ones served by a foreground runner, so
    /// it can outnumber _owners.
    /// </summary>
    private readonly ConcurrentDictionary<string, Requested> _requested = new();
    private readonly MileVanDataPaths _paths;
    private readonly Func<string, IConfiguration> _configuration;
    private readonly string? _discoveryDirectory;
    private readonly RuntimeWorkAdmission? _work;
    private readonly Action<IServiceCollection>? _configureDesktop;
    private bool _disposed;

    public EditorTaskOwners(MileVanDataPaths paths,
        Func<string, IConfiguration> configuration, string? discoveryDirectory = null,
        RuntimeWorkAdmission? work = null,
        Action<IServiceCollection>? configureDesktop = null)
    {
        _paths = paths;
        _configuration = configuration;
        _discoveryDirectory = discoveryDirectory;
        _work = work;
        _configureDesktop = configureDesktop;
    }

    public event Action? OwnerPublished;
    public ConversationRunner? Find(string id) => _owners.TryGetValue(id, out var found) ? found.Runner : null;
    /// <summary>
    /// True while any task is still requested, even if this class has no live owner.
    /// </summary>
    public bool HasOwners => !_requested.IsEmpty;
    public bool HasActiveOrQueuedWork =>
        _owners.Values.Any(owner => owner.Runner.HasActiveOrQueuedWork
            || owner.Shells is { RunningCount: > 0 });

    public async Task OpenAsync(IdeCompanionTask task,
        Func<string, ConversationRunner?> existing, CancellationToken ct)
    {
        // When an admission exists, its lease is held until the method returns, covering the gate
        // wait and all publishing.
        using var _ = _work is null ? default : await _work.EnterAsync(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Caps distinct requested tasks at 16, but a task that is already requested can always
            // reopen.
            if (_requested.Count >= 16 && !_requested.ContainsKey(task.Id))
                throw new InvalidOperationException("Restart Lanverel Code to release idle editor task owners.");
            // A live runner, owned here or supplied by the caller, only has its controls
            // republished; no host is built and OwnerPublished is not raised for it.
            if ((Find(task.Id) ?? existing(task.Id)) is { } live)
            {
                await live.PublishDesktopControlAsync(ct, _discoveryDirectory).ConfigureAwait(false);
                if (!live.HasPublishedDesktopControl)
                    throw new InvalidOperationException("The task owner is unavailable.");
                _requested.TryAdd(task.Id, new(task));
                return;
            }
            // Reusing the stored request keeps any hook session saved by RetireForSettings, so the
            // new runner resumes it.
            var requested = _requested.GetValueOrDefault(task.Id) ?? new Requested(task);
            // A stored request for this id bound to a different checkout is refused rather than
            // rebound.
            if (requested.Task.BindingId != task.BindingId)
                throw new InvalidOperationException("The editor task changed checkout.");
            var host = await PrepareAsync(task, ct).ConfigureAwait(false);
            try
            {
                await PublishAsync(requested, host, ct).ConfigureAwait(false);
            }
            catch
            {
                // PublishAsync disposes only the runner on failure, so the host prepared here is
                // disposed by this caller.
                await host.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            _requested[task.Id] = requested;
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, so a handler that calls back into this class does not
        // wait on this call's hold.
        OwnerPublished?.Invoke();
    }

    private async Task<WorkspaceHost> PrepareAsync(IdeCompanionTask task, CancellationToken ct)
    {
        // Each task gets configuration for its own working root, and the desktop hook and
        // admission object are registered in the new host's services.
        var host = await HeadlessTaskHost.PrepareWorkspaceAsync(_paths, task,
            _configuration(task.WorkingRoot), ct, services =>
        {
            _configureDesktop?.Invoke(services);
            if (_work is not null) services.AddSingleton(_work);
        }).ConfigureAwait(false);
        // A host that fails to start or discover models is disposed here, so callers only receive
        // a started host.
        try
        {
            await host.StartAsync(ct).ConfigureAwait(false);
            await host.DiscoverLocalModelsAsync(ct).ConfigureAwait(false);
            return host;
        }
        catch
        { await host.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private async Task PublishAsync(Requested requested, WorkspaceHost host, CancellationToken ct)
    {
        var task = requested.Task;
        var runner = host.OpenControlledSession(task.Id);
        try
        {
            HeadlessTaskHost.SetRunner(host, runner);
            await runner.LoadHistoryAsync(ct).ConfigureAwait(false);
            runner.RestoreEditorHookSession(requested.Hooks);
            // busy keeps the last reported state so NotifyActivity fires only on transitions: from
            // idle (0), a Changed while working swaps in 1 and gets 0 back, so it notifies; a
            // second Changed while still working gets 1 back and stays silent.
            var busy = runner.HasActiveOrQueuedWork ? 1 : 0;
            runner.Changed += () =>
            {
                var value = runner.HasActiveOrQueuedWork ? 1 : 0;
                if (Interlocked.Exchange(ref busy, value) != value)
                    _work?.NotifyActivity();
            };
            var shells = host.Services.GetService<BackgroundShellManager>();
            await runner.PublishDesktopControlAsync(ct, _discoveryDirectory).ConfigureAwait(false);
            if (!runner.HasPublishedDesktopControl)
                throw new InvalidOperationException("The task owner could not publish its controls.");
            // Registered only after publishing succeeds, so Find never returns a runner whose
            // controls failed to publish.
            _owners[task.Id] = (host, runner, shells);
        }
        catch { runner.RetireEditorRuntime(); await runner.DisposeAsync().ConfigureAwait(false); throw; }
    }

    public async Task ReloadAsync(RuntimeWorkAdmission.ChangeLease change,
        Func<Action<ConversationRunner>, Task> retireForeground,
        CancellationToken ct)
    {
        // Requires a change lease committed for this instance's admission, so without an admission
        // it always throws.
        if (_work is null || !change.IsCommittedFor(_work))
            throw new InvalidOperationException("Reload editor owners under the desktop's idle settings change.");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var staged = new Dictionary<string, WorkspaceHost>();
        var published = false;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Every replacement host is prepared before anything is retired; if one fails, the
            // current owners stay untouched and the finally block disposes the hosts already
            // staged.
            foreach (var requested in _requested.Values)
                staged.Add(requested.Task.Id, await PrepareAsync(requested.Task, ct).ConfigureAwait(false));
            // Foreground runners are retired through RetireForSettings, so requested ones store
            // their hook sessions in _requested first.
            await retireForeground(RetireForSettings).ConfigureAwait(false);
            foreach (var requested in _requested.Values)
            {
                var task = requested.Task;
                await CloseUnderGateAsync(task.Id, reloading: true).ConfigureAwait(false);
                // Reads _requested again instead of the loop value, because retiring the old
                // runner has just stored its hook session there.
                await PublishAsync(_requested[task.Id], staged[task.Id], ct).ConfigureAwait(false);
                staged.Remove(task.Id);
                published = true;
            }
        }
        finally
        {
            // Disposes only hosts that were never published, after a failure or cancellation
            // partway; published ones were removed from staged.
            try { await Task.WhenAll(staged.Values.Select(host => host.DisposeAsync().AsTask())).ConfigureAwait(false); }
            finally { _gate.Release(); if (published) OwnerPublished?.Invoke(); }
        }
    }

    private void RetireForSettings(ConversationRunner runner)
    {
        // A requested runner keeps its hook session for its replacement; any other runner is
        // disposed.
        if (_requested.TryGetValue(runner.ConversationId, out var requested))
            _requested[runner.ConversationId] = requested with { Hooks = runner.RetireEditorRuntime() };
        else runner.Dispose();
    }

    public async Task CloseAsync(string id)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        // The request is dropped first, so a later reload does not rebuild this task.
        try { _requested.TryRemove(id, out _); await CloseUnderGateAsync(id).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task CloseUnderGateAsync(string id, bool reloading = false)
    {
        if (!_owners.TryRemove(id, out var owner)) return;
        // During a reload the runner's hooks are saved before disposal; the host is disposed even
        // if disposing the runner throws.
        try { if (reloading) RetireForSettings(owner.Runner); await owner.Runner.DisposeAsync().ConfigureAwait(false); }
        finally { await owner.Host.DisposeAsync().ConfigureAwait(false); }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Later OpenAsync or ReloadAsync calls throw ObjectDisposedException once they acquire
            // the gate.
            _disposed = true;
            _requested.Clear();
            foreach (var id in _owners.Keys) await CloseUnderGateAsync(id).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Hooks carries a retired runner's editor hook session into the next runner published for the
    /// same task.
    /// </summary>
    private sealed record Requested(IdeCompanionTask Task, ConversationRunner.EditorHookSession? Hooks = null);
}

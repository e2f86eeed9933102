using System.Collections.Concurrent;
using System.Text.Json;
using MileVan.Hosting.Heartbeats;
using MileVan.Hosting.Missions;
using MileVan.Hosting.Orchestration;
using MileVan.Hosting.SessionGit;
using MileVan.Hosting.TekiOneSetter;
using MileVan.Hosting.Tui;
using MileVan.Hosting.Web;
using MileVan.Hosting.Workspaces;
using SydeTor.Agent;
using SydeTor.Coding;
using SydeTor.Coding.Caveman;
using SydeTor.Coding.Compliance;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Repositories;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Sandbox;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools;
using SydeTor.Missions;
using SydeTor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Tools.Workspace;

namespace MileVan.Hosting;

/// <summary>
/// Owns the single currently-loaded <see cref="WorkspaceHost"/>. <see cref="OpenAsync"/> builds the next host,
/// makes it current, then disposes whatever was open before, so a repository switch (the TUI's "open repo"
/// path) leaves only one host in place once it completes.
/// <see cref="Changed"/> fires after every open and close so a surface can redraw whatever hangs off
/// <see cref="Current"/> without polling.
/// </summary>
public sealed class WorkspaceHostManager : IAsyncDisposable
{
    private readonly Func<string, MileVanHostOptions> _optionsFactory;
    private readonly Action<ILoggingBuilder>? _configureLogging;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceHostManager(MileVanDataPaths paths, Func<string, MileVanHostOptions> optionsFactory, Action<ILoggingBuilder>? configureLogging = null)
    {
        _optionsFactory = optionsFactory;
        _configureLogging = configureLogging;
        DataPaths = paths;
    }

    /// <summary>The currently-loaded host, or null when nothing is open.</summary>
    public WorkspaceHost? Current { get; private set; }

    /// <summary>Global (not repository-bound) data paths — the recent-repositories catalog lives here. Always populated, unlike <see cref="Current"/>.</summary>
    public MileVanDataPaths DataPaths { get; }

    /// <summary>Raised (synchronously, on whichever thread finished the open/close) after <see cref="Current"/> changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Builds a host bound to <paramref name="repositoryRoot"/>, makes it <see cref="Current"/>, disposes the
    /// previous host (if any) and returns the new one. Serialised behind a single lock, so two overlapping
    /// opens simply run one after the other rather than interleaving.
    /// </summary>
    public async Task<WorkspaceHost> OpenAsync(string repositoryRoot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The new host is fully built before Current is touched; if CreateAsync throws, the
            // previous host stays current and open.
            var next = await WorkspaceHost.CreateAsync(_optionsFactory(repositoryRoot), _configureLogging, ct).ConfigureAwait(false);
            var previous = Current;
            // Current is swapped before the old host is disposed, so Current never refers to a
            // host that is being torn down.
            Current = next;
            if (previous is not null)
                await previous.DisposeAsync().ConfigureAwait(false);
            return next;
        }
        finally
        {
            // Released before Changed fires, so a handler that calls OpenAsync or CloseAsync
            // doesn't deadlock on the gate. Changed fires even when the open failed.
            _gate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Closes the current host (no-op when nothing is open) and clears <see cref="Current"/>, leaving the
    /// manager ready for a later <see cref="OpenAsync"/>. Serialised behind the same lock as
    /// <see cref="OpenAsync"/>.
    /// </summary>
    public async Task CloseAsync()
    {
        // Takes no cancellation token, so a close, including the one from DisposeAsync, always
        // runs once it gets the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var previous = Current;
            Current = null;
            if (previous is not null)
                await previous.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // Fires even when nothing was open, so a handler can be invoked with Current already
            // null.
            Changed?.Invoke();
        }
    }

    /// <summary>Closes whatever host is still open, if any. Idempotent.</summary>
    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}

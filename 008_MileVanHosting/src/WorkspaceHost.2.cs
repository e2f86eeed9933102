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
/// One repository's running harness: its DI container plus every hosted service started against it, and the
/// provider the agent-loop consumers (<see cref="ConversationRunner"/>) resolve their turn-time dependencies
/// from — turn orchestration, routing options, coding options. <see cref="CreateAsync"/> builds one from
/// <see cref="MileVanHostOptions"/>, waits for local model discovery to finish — making
/// <see cref="LocalCodingModelDiscovery.Current"/> available before any conversation starts — then starts
/// every hosted service in registration order, so by the time
/// this returns the harness is fully wired for <paramref name="options"/>.<see cref="MileVanHostOptions.RepositoryRoot"/>.
/// </summary>
public sealed class WorkspaceHost : IAsyncDisposable
{
    private readonly ServiceProvider _provider;
    private readonly List<IHostedService> _started = [];
    /// <summary>
    /// Lets only one refresh run at a time, so a menu-triggered refresh can't overlap the startup
    /// one or another refresh and race on the shared snapshot.
    /// </summary>
    private readonly SemaphoreSlim _discoveryGate = new(1, 1);

    private WorkspaceHost(string repositoryRoot, ServiceProvider provider)
    {
        RepositoryRoot = repositoryRoot;
        _provider = provider;
    }

    /// <summary>The absolute repository root this host is bound to (the path given to <see cref="CreateAsync"/>, full-normalised).</summary>
    public string RepositoryRoot { get; }

    /// <summary>
    /// The underlying container. Exposed for <see cref="ConversationRunner"/> and consumers that need
    /// services the properties below don't already surface. Don't keep the provider past
    /// <see cref="DisposeAsync"/>.
    /// </summary>
    public IServiceProvider Services => _provider;

    /// <summary>
    /// The coding lanes turns can route through, as reported by the container's turn orchestrator.
    /// </summary>
    public IReadOnlyList<CodingLane> Lanes => _provider.GetRequiredService<ICodingTurnOrchestrator>().Lanes;

    /// <summary>The resolved <see cref="CodingLaneOptions"/> (lane size policy and provider preflight) for this host.</summary>
    public CodingLaneOptions LaneOptions => _provider.GetRequiredService<IOptions<CodingLaneOptions>>().Value;

    /// <summary>The resolved <see cref="CodingOptions"/> for this host.</summary>
    public CodingOptions CodingOptions => _provider.GetRequiredService<IOptions<CodingOptions>>().Value;

    /// <summary>
    /// Builds a host bound to <paramref name="options"/>: the DI container (<see cref="MileVanHostComposer.AddMileVanHost"/>),
    /// the local model discovery refresh (awaited, so <see cref="LocalCodingModelDiscovery.Current"/> is
    /// populated before this returns — a conversation could be opened against it immediately afterwards), and
    /// the start of every hosted service. <paramref name="configureLogging"/> layers on top of whatever
    /// <paramref name="options"/>.<see cref="MileVanHostOptions.Configuration"/>'s <c>Logging</c> section
    /// already contributes (which is applied before this callback runs). Throws
    /// <see cref="DirectoryNotFoundException"/> if <see cref="MileVanHostOptions.RepositoryRoot"/> doesn't
    /// exist on disk — every per-repository service under this host assumes the directory is real, so failing
    /// loudly here beats discovering it deep inside a lane on the first turn.
    /// </summary>
    public static async Task<WorkspaceHost> CreateAsync(MileVanHostOptions options, Action<ILoggingBuilder>? configureLogging = null, CancellationToken ct = default)
    {
        // Normalised before the existence check so the stored RepositoryRoot and the error message
        // show the same absolute path, e.g. "./repo" becomes the full path under the current
        // directory.
        var repositoryRoot = Path.GetFullPath(options.RepositoryRoot);
        if (!Directory.Exists(repositoryRoot))
            throw new DirectoryNotFoundException($"Repository path does not exist: {repositoryRoot}");

        var services = new ServiceCollection();
        services.AddLogging(b =>
        {
            if (options.Configuration is not null)
                b.AddConfiguration(options.Configuration.GetSection("Logging"));

            configureLogging?.Invoke(b);
        });
        services.AddMileVanHost(options);

        // ValidateScopes makes resolving a scoped service from the root provider throw, instead of
        // quietly turning it into a host-lifetime singleton.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        var host = new WorkspaceHost(repositoryRoot, provider);

        try
        {
            // Local llama.cpp availability is a rendezvous: nothing may open a conversation
            // until the refresh has finished.
            await host.DiscoverLocalModelsAsync(ct).ConfigureAwait(false);

            // Each service is recorded only after its StartAsync succeeds, so a failure part-way
            // stops exactly the services that have already started.
            foreach (var hosted in provider.GetServices<IHostedService>())
            {
                await hosted.StartAsync(ct).ConfigureAwait(false);
                host._started.Add(hosted);
            }
        }
        catch
        {
            // Stop whatever already started and release the container before rethrowing.
            await host.DisposeAsync().ConfigureAwait(false);
            // Disposal runs first so a failed create leaves no services running and no container
            // alive; the original exception is then rethrown unchanged.
            throw;
        }

        return host;
    }

    /// <summary>
    /// Re-probes the local llama.cpp servers and updates <see cref="LocalCodingModelDiscovery.Current"/>.
    /// Servers start and stop freely, so a main menu treats the snapshot as a view it should keep fresh
    /// rather than as global configuration discovered exactly once.
    /// </summary>
    public async Task DiscoverLocalModelsAsync(CancellationToken ct = default)
    {
        await _discoveryGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await LocalCodingModelDiscovery.RefreshAsync(_provider, ct).ConfigureAwait(false);
        }
        finally
        {
            _discoveryGate.Release();
        }
    }

    /// <summary>
    /// A <see cref="ConversationRunner"/> bound to <paramref name="conversationId"/> in this workspace — the
    /// cheap per-session handle the agent-loop consumers open and drop freely
    /// against one long-lived host.
    /// </summary>
    public ConversationRunner OpenSession(string conversationId)
        => new(_provider, conversationId);

    /// <summary>
    /// Stops every started hosted service (in reverse start order, swallowing each one's own
    /// <c>StopAsync</c> errors so one misbehaving service can't strand the rest) and disposes the container.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Stops services in reverse start order so later services, which may depend on earlier
        // ones, go down first; CancellationToken.None lets every stop run to the end.
        foreach (var hosted in _started.AsEnumerable().Reverse())
        {
            try { await hosted.StopAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }
        // Clearing the list makes a second DisposeAsync stop nothing again; the provider itself is
        // still disposed again.
        _started.Clear();
        await _provider.DisposeAsync().ConfigureAwait(false);
    }
}

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Agents;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting;

/// <summary>
/// One open repository and the services rooted in it. Create -> use -> dispose.
/// A second repository gets a second host.
/// </summary>
public sealed class WorkspaceHost : IAsyncDisposable
{
    /// <summary>
    /// Each opened repository receives a distinct reload scope. Callers pairing
    /// work recorded against one opening (a chat-filtered log) must guard the
    /// reopened repository too, not only the catalog identity string.
    /// </summary>
    public Guid RuntimeReloadScope { get; internal set; } = Guid.NewGuid();

    private readonly ServiceProvider _provider;
    private readonly CodingCatalogLifetime _catalogLifetime;
    /// <summary>
    /// Lazy runs DisposeCoreAsync once; repeated or concurrent DisposeAsync calls all await that
    /// same task.
    /// </summary>
    private readonly Lazy<Task> _shutdown;
    private readonly List<IHostedService> _started = [];
    private readonly SemaphoreSlim _discoveryGate = new(1, 1);

    private WorkspaceHost(string repositoryRoot, ServiceProvider provider)
    {
        RepositoryRoot = repositoryRoot;
        _provider = provider;
        _catalogLifetime = provider.GetRequiredService<CodingCatalogLifetime>();
        _shutdown = new Lazy<Task>(DisposeCoreAsync);
    }

    /// <summary>The opened repository's absolute, normalised path.</summary>
    public string RepositoryRoot { get; }

    public IServiceProvider Services => _provider;

    public PersonalMemoryOptions MemoryOptions { get; private set; }

    public IReadOnlyList<CodingLane> Lanes => _provider.GetRequiredService<ICodingTurnOrchestrator>().Lanes;
    public CodingLaneOptions LaneOptions => _provider.GetRequiredService<IOptions<CodingLaneOptions>>().Value;
    public CodingOptions CodingOptions => _provider.GetRequiredService<IOptions<CodingOptions>>().Value;

    /// <summary>Wire one repository, probe its local models and start its background services.</summary>
    public static async Task<WorkspaceHost> CreateAsync(
        MileVanHostOptions options,
        Action<ILoggingBuilder>? configureLogging = null,
        CancellationToken ct = default)
    {
        // Startup failure disposes the host, which stops every service already started and
        // releases the provider.
        var host = await PrepareAsync(options, configureLogging, ct).ConfigureAwait(false);
        try
        {
            await host.StartAsync(ct).ConfigureAwait(false);
            return host;
        }
        catch
        {
            await host.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Wire one repository. Does not start background services.</summary>
    /// <param name="discoverModels">Probe and register the machine's reachable local models
    /// before returning.</param>
    /// <param name="registrationsOnly">Drop every hosted service that is not a runtime
    /// capability registration.</param>
    internal static async Task<WorkspaceHost> PrepareAsync(
        MileVanHostOptions options,
        Action<ILoggingBuilder>? configureLogging,
        CancellationToken ct,
        bool discoverModels = true,
        bool registrationsOnly = false)
    {
        // Relative paths resolve against the process's current directory; RepositoryRoot always
        // holds this absolute form.
        var root = Path.GetFullPath(options.RepositoryRoot);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Repository path does not exist: {root}");

        var services = new ServiceCollection();
        services.AddLogging(b =>
        {
            // Include the configuration's Logging section so a deployment can
            // tune the log levels of this host's services.
            if (options.Configuration is { } configured)
                b.AddConfiguration(configured.GetSection("Logging"));
            configureLogging?.Invoke(b);
        });
        services.AddMileVanHost(options);
        // ToArray materialises the matches before any removal, because removing during enumeration
        // would throw. A descriptor added by factory or instance has no ImplementationType, so
        // IsAssignableFrom(null) is false and it is removed as well.
        if (registrationsOnly)
            foreach (var hostedService in services
                .Where(d => d.ServiceType == typeof(IHostedService)
                    && !typeof(IRuntimeCapabilityRegistration).IsAssignableFrom(d.ImplementationType))
                .ToArray())
                services.Remove(hostedService);

        // With ValidateScopes, resolving a scoped service from the root provider throws instead of
        // silently creating a long-lived instance.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateScopes = true
        });

        // The host exists before the probe, so the catch below can dispose the provider if the
        // probe throws.
        var host = new WorkspaceHost(root, provider);
        try
        {
            host.MemoryOptions = provider.GetRequiredService<PersonalMemoryOptions>();

            // Probe after the provider is built: what the machine can reach may
            // have changed since the last probe.
            if (discoverModels)
                await host.DiscoverLocalModelsAsync(ct).ConfigureAwait(false);
            return host;
        }
        catch (Exception ex)
        {
            await host.DisposeAsync().ConfigureAwait(false);
            // Rethrow with the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
    }

    internal async Task StartAsync(CancellationToken ct)
    {
        // Services start one at a time in registration order. Each is added before its StartAsync
        // runs, so a service whose start throws is still stopped on dispose.
        foreach (var hosted in _provider.GetServices<IHostedService>())
        {
            _started.Add(hosted);
            await hosted.StartAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Re-probe what this machine can reach and publish the catalog. Calls are
    /// serialised, and run only while the catalog lifetime is still open.
    /// </summary>
    public async Task DiscoverLocalModelsAsync(CancellationToken ct = default)
    {
        // The lease is taken before the discovery gate, and both the gate wait and the probe use
        // its token rather than ct directly.
        using var read = _catalogLifetime.Enter(ct);
        await _discoveryGate.WaitAsync(read.Token).ConfigureAwait(false);
        try
        {
            // Probe the machine — local Ollama and the configured LM Studio
            // endpoint — not just the committed repository catalog.
            await LocalCodingModelDiscovery.RefreshAsync(_provider, read.Token).ConfigureAwait(false);
        }
        finally
        {
            _discoveryGate.Release();
        }
    }

    /// <summary>The models this workspace's lanes can be set to.</summary>
    public WorkspaceModelSelections Selections => new(_provider, _catalogLifetime);

    /// <summary>The saved session <paramref name="id"/>, or null when there is none.</summary>
    public Task<WorkspaceSessionInfo?> GetSessionAsync(string id, CancellationToken ct = default) =>
        _provider.GetRequiredService<WorkspaceSessionCatalog>().GetAsync(id, ct);

    /// <summary>
    /// The normal path takes hook ownership for the conversation; OpenControlledSession does not.
    /// </summary>
    public ConversationRunner OpenSession(string conversationId) => new(_provider, conversationId);

    /// <summary>Create a session that requires an already opened hook session and does not
    /// take over hook ownership (the normal path opens by <see cref="OpenSession"/>).</summary>
    internal ConversationRunner OpenControlledSession(string conversationId)
        => new(_provider, conversationId) { RequireOpenedHookSession = true };

    /// <summary>
    /// Stop accepting new work, wait for in-flight orchestration/local-command
    /// critical sections, then stop hosted services and dispose providers.
    /// </summary>
    public ValueTask DisposeAsync() => new(_shutdown.Value);

    private async Task DisposeCoreAsync()
    {
        try
        {
            // Drain first so in-flight work finishes before its services stop. The finally still
            // stops and disposes everything if the drain throws.
            await _catalogLifetime.StopAndDrainAsync().ConfigureAwait(false);
            if (_provider.GetService<Memory.MileVanMemoryCapture>() is { } capture) await capture.DrainAsync().ConfigureAwait(false);
        }
        finally
        {
            // Stop in reverse start order, so a service stops before the ones started ahead of it.
            foreach (var hosted in _started.AsEnumerable().Reverse())
            {
                // No token, so a stop is never cut short. A throwing service does not keep the
                // rest running or the provider undisposed.
                try { await hosted.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                catch { /* best effort on close */ }
            }

            _started.Clear();
            // Disposed ahead of the provider, so the pool's teardown runs while the services it
            // came from are still alive.
            if (_provider.GetService<IConversationRunnerSource>() is ConversationRunnerPool pool) await pool.DisposeAsync().ConfigureAwait(false);
            await _provider.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// The at-most-one current <see cref="WorkspaceHost"/>. <see cref="OpenAsync"/>
/// builds and probes the new host BEFORE tearing the old one down, so a failed
/// open keeps the previous workspace serving.
/// </summary>
public sealed class WorkspaceHostManager(
    MileVanDataPaths paths,
    Func<string, MileVanHostOptions> optionsFactory,
    Action<ILoggingBuilder>? configureLogging = null) : IAsyncDisposable
{
    /// <summary>
    /// Serialises OpenAsync, ReloadWhenIdleAsync and CloseAsync; only one can swap Current at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceHost? Current { get; private set; }

    /// <summary>Whether an open, reload or close is swapping the current host now.</summary>
    public bool IsRefreshing => _gate.CurrentCount == 0;

    public MileVanDataPaths DataPaths { get; } = paths;

    /// <summary>
    /// Fired after the workspace list, or its current open/close state, changes.
    /// Hosting owns no browser --- frest subscribes and broadcasts snapshots
    /// --- but the manager is the single place that knows the moments.
    /// </summary>
    public event Action? Changed;

    public async Task<WorkspaceHost> OpenAsync(string repositoryRoot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // create (which probes) first: a bad repository fails here with the current
            // host untouched, so an invalid open cannot strand you with nothing open.
            var next = await WorkspaceHost.CreateAsync(optionsFactory(repositoryRoot), configureLogging, ct)
                .ConfigureAwait(false);
            var old = Current;
            // Current already names the new host before the old one begins its shutdown.
            Current = next;
            if (old is not null) await old.DisposeAsync().ConfigureAwait(false);
            return next;
        }
        finally
        {
            _gate.Release();
            // Raised after releasing the gate, on success and failure alike, so a handler may call
            // back into the manager without waiting on it.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Replace the current host in place, rebuilding it for its RESOLVED repository
    /// root. The new host is prepared and probed first; only then is the change
    /// admitted through <paramref name="tryAdmit"/>, the new host started and the
    /// admission committed. After a commit, <paramref name="retireRunners"/> retires
    /// the old runners, the new host becomes <c>Current</c> (keeping the previous
    /// reload scope), <paramref name="publishCommitted"/> is called and the old host
    /// is disposed. A rejected or failed attempt disposes the prepared host and calls
    /// <paramref name="restorePreviousHost"/>. With no current host, runners owned
    /// elsewhere are retired only when <paramref name="hasOtherOwners"/> reports them.
    /// Returns true when the change was committed.
    /// </summary>
    public async Task<bool> ReloadWhenIdleAsync(
        Func<RuntimeWorkAdmission.ChangeLease?> tryAdmit,
        Func<Task> retireRunners,
        Action restorePreviousHost,
        Action<WorkspaceHost> publishCommitted,
        CancellationToken ct = default,
        Func<bool>? hasOtherOwners = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        WorkspaceHost? next = null;
        RuntimeWorkAdmission.ChangeLease? admission = null;
        try
        {
            var previous = Current;
            if (previous is null)
            {
                // With no owned host, a reload can only retire runners owned
                // elsewhere in this process. Require positive external ownership
                // before touching any pool; without it there is nothing to reload.
                if (hasOtherOwners?.Invoke() != true) return false;
                // With no host, the only work is retiring runners owned elsewhere, after the
                // admission commits.
                admission = tryAdmit();
                if (admission is null || !admission.TryCommit()) return false;
                await retireRunners().ConfigureAwait(false);
                return true;
            }

            // Build and probe the target before disposing the old host.
            // A build/probe failure or cancellation therefore leaves the
            // visible repository untouched.
            next = await WorkspaceHost.PrepareAsync(
                optionsFactory(previous.RepositoryRoot),
                configureLogging,
                ct).ConfigureAwait(false);
            // Admission is asked only once the new host is built and probed. A null lease leaves
            // next set, so the finally disposes it and calls restorePreviousHost.
            admission = tryAdmit();
            if (admission is null) return false;

            // Services start only after admission. A throw here or below, before the handover,
            // leaves next set for the same dispose-and-restore path.
            await next.StartAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // A refused commit returns false with the prepared host still owned here, so it is
            // discarded and the previous host restored.
            if (!admission.TryCommit()) return false;

            await retireRunners().ConfigureAwait(false);
            // Reusing the previous host's scope keeps its runtime scope across an
            // in-place same-path reload.
            next.RuntimeReloadScope = previous.RuntimeReloadScope;
            Current = next;
            // Cleared so the finally neither disposes the now-current host nor calls
            // restorePreviousHost.
            next = null; // ownership handed to the manager; not disposed on finally
            // Published before the old host is disposed, so observers switch first.
            publishCommitted(Current);
            await previous.DisposeAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            try
            {
                if (next is not null)
                {
                    // restorePreviousHost runs even if disposing the prepared host throws.
                    try { await next.DisposeAsync().ConfigureAwait(false); }
                    finally { restorePreviousHost(); }
                }
            }
            finally
            {
                // The lease is disposed on every path, committed or not, before the gate is
                // released.
                admission?.Dispose();
                _gate.Release();
                Changed?.Invoke();
            }
        }
    }

    public async Task CloseAsync()
    {
        // Takes no token, so closing always waits out any open or reload in progress.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var old = Current;
            Current = null;
            if (old is not null) await old.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            Changed?.Invoke();
        }
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}

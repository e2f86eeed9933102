using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Scheduling;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools.BackgroundShell;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Llm;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Memory;
using MileVan.Hosting.Scheduling;
using MileVan.Hosting.Secrets;
using System.Diagnostics;
using System.Linq;
using MileVan.Hosting.Settings;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting.Configuration;
using SydeTor.PersonalMemory;
using SydeTor.Secrets;
using SydeTor.Services.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVan.App.Services;

/// <summary>The desktop app's live state: workspace, conversations, preferences.</summary>
public sealed class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource
{
    /// <summary>The running app's state, for code the DI container does not reach.</summary>
    internal static AppState? Instance { get; private set; }

    private readonly ServiceProvider _secretServices;
    private readonly KeyStoreBrokerServer? _vaultBroker;
    private readonly Dictionary<string, ConversationRunner> _runners = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Task> _loading = new();

    public AppState(
        MileVanDataPaths paths,
        AppPreferencesStore preferences,
        WorkspaceSessionCatalog sessions,
        UserSettingsFile userSettings,
        ILoggerFactory loggerFactory,
        IOsKeyStore? keyStore = null,
        IMacDesktopDriver? macDesktop = null)
    {
        Paths = paths;
        Preferences = preferences;
        Sessions = sessions;
        UserSettings = userSettings;
        _settingsActivation.ReloadRequested += RequestSettingsReload;

        // Every tool gates through the permission broker, and this broker starts without grants.
        _broker.AutoApprove = false;

        // A private DI container for the secret plane, shared across the app's runners.
        var serviceCollection = new ServiceCollection();
        serviceCollection.AddSingleton(loggerFactory);
        serviceCollection.AddLogging();
        if (keyStore is not null)
        {
            serviceCollection.AddSingleton(keyStore);
        }

        serviceCollection.AddMileVanSecrets(paths);
        _secretServices = serviceCollection.BuildServiceProvider();
        KeyStore = _secretServices.GetRequiredService<IOsKeyStore>();
        if ((OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()) &&
            MacVaultBridge.BundledHelper(Environment.ProcessPath ?? AppContext.BaseDirectory) is { } vaultHelper)
        {
            _vaultBroker = new KeyStoreBrokerServer(
                KeyStore,
                paths.RootDirectory,
                MacVaultBridge.HelperPeerPolicy(vaultHelper),
                loggerFactory.CreateLogger<KeyStoreBrokerServer>());
        }

        Vault = _secretServices.GetRequiredService<ISecretVault>();
        SecretIntake = _secretServices.GetRequiredService<SecretIntake>();
        PasswordImporter = _secretServices.GetRequiredService<PasswordCsvImporter>();
        var vaultKeys = _secretServices.GetRequiredService<VaultApiKeyProvider>();
        var credentialStore = _secretServices.GetRequiredService<ICredentialStore>();
        var protector = _secretServices.GetRequiredService<ISecretProtector>();

        // The model keys come from the vault and the saved settings file. The app opens with no
        // repository, so this provider lives outside any workspace.
        var configuration = MileVanHostComposer.BuildConfiguration(paths);
        var providerOptions = new LlmProvidersOptions();
        // Provider options come from the settings file at startup only. The key provider also
        // reads saved settings through its own provider.
        configuration.GetSection("LlmProviders").Bind(providerOptions);
        ApiKeys = new MileVanApiKeyProvider(
            vaultKeys,
            new SettingsApiKeyProvider(new JsonLlmSettingsProvider(paths)),
            providerOptions,
            loggerFactory.CreateLogger<MileVanApiKeyProvider>());

        // Personal memory is one private store per user, shared by every session and every agent.
        MemoryStore = new FilePersonalMemoryStore(paths);
        MemoryOptions = MileVanPersonalMemoryRegistration.BindOptions(configuration);
        MemoryScope = MileVanMemoryScope.ForCurrentUser();
        var memoryAvailability = new MileVanMemoryAvailability(preferences);
        Memory = new MileVanMemoryTools(
            MemoryStore,
            MemoryOptions,
            memoryAvailability,
            new AmbientPersonalMemoryTurnContextProvider(),
            MileVanPersonalMemoryRegistration.SharedGate,
            loggerFactory).Service;
        RepoMemoryProposals = new FileRepoMemoryProposalStore(paths);

        // The transcript journal is per conversation and repository-independent, so the picker can
        // replay a conversation without a workspace being open over it.
        History = new ConversationHistorySource(paths, Sessions);

        var agentOptions = new AgentTeamOptions();
        configuration.GetSection("Coding:Agents").Bind(agentOptions);
        Agents = new AgentTeam(
            new JsonFileAgentTeamStore(paths.AgentsDirectory),
            () => agentOptions,
            loggerFactory.CreateLogger<AgentTeam>());

        ScheduledRuns = new ScheduledRunWorkspaces(
            OpenScheduledRunnerAsync,
            (root, ct) => WorkspaceHost.CreateAsync(HostOptions(root, background: true), ConfigureLogging, ct));
        // When a scheduled run finishes, a settings reload that was held back may now proceed.
        ScheduledRuns.Changed += OnSettingsActivityChanged;

        // Scheduled runs are in-process timers.
        Schedules = new CodingScheduler(
            new JsonFileCodingScheduleStore(paths.SchedulesDirectory),
            new MileVanScheduledRunHost(Sessions, preferences, ScheduledRuns),
            configuration.GetSection("Coding:Schedules").Get<CodingSchedulerOptions>() ?? new(),
            logger: loggerFactory.CreateLogger<CodingScheduler>());

        SelfImprovementBacklog = new JsonFileSelfImprovementBacklog(paths.SelfImprovementDirectory);
        UserBugIntake = new UserBugIntake(SelfImprovementBacklog, SelfImprovementOptions);
        if (SelfImprovementAvailable)
        {
            SelfImprovementReporter = new SelfImprovementReporter(
                SelfImprovementBacklog,
                options: SelfImprovementOptions,
                logger: loggerFactory.CreateLogger<SelfImprovementReporter>());
            SelfImprovementReporter.Reported += (_, automatic) =>
            {
                if (automatic)
                {
                    // Only automatic reports wake the worker early. Manual reports just refresh
                    // the UI.
                    SelfImprovement?.Wake();
                }

                Changed?.Invoke();
            };
            SelfImprovementGate = new SelfImprovementIdleGate(SelfImprovementOptions);
            // AppState is an activity source, so the idle gate sees the app's own sessions.
            SelfImprovementGate.AddSource(this);
            WorkspaceOverridesForSessions = new SessionWorkspaceOverrides();
            SelfImprovement = new SelfImprovementWorker(
                SelfImprovementBacklog,
                new MileVanSelfImprovementCycleHost(
                    Sessions,
                    preferences,
                    ScheduledRuns,
                    WorkspaceOverridesForSessions,
                    paths,
                    SelfImprovementOptions,
                    loggerFactory.CreateLogger<MileVanSelfImprovementCycleHost>()),
                SelfImprovementGate,
                SelfImprovementOptions,
                () => preferences.Current.SelfImprovementPaused,
                logger: loggerFactory.CreateLogger<SelfImprovementWorker>());
            SelfImprovement.Changed += () => Changed?.Invoke();
            SelfImprovementRebuild = new MileVanRebuild(
                paths,
                SelfImprovementOptions,
                SelfImprovementBacklog,
                loggerFactory.CreateLogger<MileVanRebuild>());
        }

        Workspaces = new WorkspaceHostManager(
            paths,
            root => HostOptions(root, background: false),
            ConfigureLogging);

        Workspaces.Changed += () => Changed?.Invoke();
        Sessions.Changed += () => Changed?.Invoke();
        preferences.Changed += () => Changed?.Invoke();
        Agents.Changed += OnSettingsActivityChanged;
        Schedules.Changed += OnSettingsActivityChanged;
        Schedules.Start();
        SelfImprovement?.Start();
        // Instance is published last, once every member it exposes has been assigned.
        Instance = this;

        // Background hosts keep their own in-memory agent team and resolve runners through the
        // scheduled workspaces; the visible host shares the app's team and runners.
        MileVanHostOptions HostOptions(string root, bool background) => new()
        {
            RepositoryRoot = root,
            DataPaths = paths,
            Configuration = MileVanHostComposer.BuildConfiguration(
                paths,
                WorkspaceOverrides(root, preferences, paths, background)),
            SelfImprovement = SelfImprovementAvailable,
            ConfigureServices = services =>
            {
                services.AddSingleton(Sessions);
                if (macDesktop is not null)
                {
                    services.AddSingleton(macDesktop);
                }
                services.AddSingleton(preferences);
                services.AddSingleton(userSettings);
                services.AddSingleton(_settingsActivation);
                // The broker is registered both as the interface and as the concrete type, so both
                // resolutions return this one instance and its grants.
                services.AddSingleton<IPermissionBroker>(_broker);
                services.AddSingleton(_broker);
                services.AddSingleton(KeyStore);
                services.AddSingleton(protector);
                services.AddSingleton(Vault);
                services.AddSingleton(credentialStore);
                services.AddSingleton(vaultKeys);
                services.AddSingleton(SecretIntake);
                services.AddSingleton(PasswordImporter);
                services.AddSingleton<IPersonalMemoryStore>(MemoryStore);
                services.AddSingleton<IRepoMemoryProposalStore>(RepoMemoryProposals);
                services.AddSingleton(Schedules);
                if (SelfImprovementAvailable)
                {
                    services.AddSingleton(SelfImprovementBacklog);
                }

                if (SelfImprovementReporter is not null)
                {
                    services.AddSingleton(SelfImprovementReporter);
                }

                if (WorkspaceOverridesForSessions is not null)
                {
                    services.AddSingleton(WorkspaceOverridesForSessions);
                }

                if (background)
                {
                    // Each background host gets a throwaway in-memory agent store, so its agents
                    // never reach the shared team or its files.
                    services.AddSingleton<IAgentTeamStore>(new InMemoryAgentTeamStore());
                    services.AddSingleton<IConversationRunnerSource>(ScheduledRuns);
                }
                else
                {
                    // Only the visible host shares the app's agent team and resolves runners
                    // through this AppState.
                    services.AddSingleton(Agents);
                    services.AddSingleton<IConversationRunnerSource>(this);
                }
            },
        };

        void ConfigureLogging(ILoggingBuilder builder) => builder
            .AddFilter("SydeTor", LogLevel.Information)
            .AddFilter("Microsoft", LogLevel.Warning)
            .AddProvider(new FileLoggerProvider(Path.Combine(paths.LogsDirectory, "milevan-app.log")));
    }

    private async Task<ConversationRunner?> OpenScheduledRunnerAsync(
        string repositoryRoot,
        string sessionId,
        CancellationToken ct)
    {
        var visible = Workspace;
        // A scheduled run reuses the visible workspace's runner only when that workspace is
        // settled and points at the same repository. Otherwise null tells the caller to use its
        // own background host.
        return !IsOpeningWorkspace && visible is not null && SameRepository(visible.RepositoryRoot, repositoryRoot)
            ? await OpenRunnerAsync(sessionId, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Both paths are made absolute, trailing separators are dropped, and case is ignored. For
    /// example "/src/app/" and "/SRC/app" compare equal.
    /// </summary>
    private static bool SameRepository(string a, string b) =>
        string.Equals(
            Path.GetFullPath(a).TrimEnd('\\', '/'),
            Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The configuration overrides for a workspace host, through the host's configuration keys.</summary>
    private static Dictionary<string, string?> WorkspaceOverrides(
        string root,
        AppPreferencesStore preferences,
        MileVanDataPaths paths,
        bool background = false)
    {
        var values = new Dictionary<string, string?>
        {
            ["Coding:RepositoryRoot"] = root,
            ["CodingLanes:HandOffOnRefusal"] = preferences.Current.HandOffOnRefusal ? "true" : "false",
        };
        McpBridgeLocator.AddOverrides(values, paths);
        if (background)
        {
            // Background hosts turn agents off, so a scheduled run does not spawn helper agents.
            values["Coding:Agents:Enabled"] = "false";
        }

        return values;
    }

    /// <summary>The app's live API-key provider. The Models dialog sets and clears keys through it.</summary>
    public MileVanApiKeyProvider ApiKeys { get; }

    /// <summary>The OS-backed store for user secrets.</summary>
    public IOsKeyStore KeyStore { get; }

    /// <summary>The encrypted, per-user secret vault.</summary>
    public ISecretVault Vault { get; }

    /// <summary>The intake policy: paste, capture, file import, and consent prompts.</summary>
    public SecretIntake SecretIntake { get; }

    /// <summary>The one personal memory, so the tools and the agent host hand the same store the engine.</summary>
    public PersonalMemoryService Memory { get; }

    /// <summary>The one personal memory store, so remote device work reads the same durable records.</summary>
    public IPersonalMemoryStore MemoryStore { get; }

    /// <summary>The workspace-independent options the resident personal memory service was constructed with.</summary>
    public PersonalMemoryOptions MemoryOptions { get; }

    /// <summary>The one personal-memory scope all app code and MCP readers use.</summary>
    public MemoryScope MemoryScope { get; }

    /// <summary>The durable repository-memory proposals the desktop reviews and the MCP tool proposes through.</summary>
    public IRepoMemoryProposalStore RepoMemoryProposals { get; }

    /// <summary>The browser-export password import, exposed for its status message.</summary>
    public PasswordCsvImporter PasswordImporter { get; }

    /// <summary>The agents the desktop, tools, and the coordinator all share.</summary>
    public AgentTeam Agents { get; }

    /// <summary>The background scheduled-run service the trigger timer drives.</summary>
    public CodingScheduler Schedules { get; }

    /// <summary>The app-owned workspace hosts for scheduled work.</summary>
    public ScheduledRunWorkspaces ScheduledRuns { get; }

    /// <summary>Whether this app provides self-improvement management.</summary>
    public static bool SelfImprovementAvailable => false;

    /// <summary>The self-improvement worker. Present exactly when self-improvement is available.</summary>
    public SelfImprovementWorker? SelfImprovement { get; }

    /// <summary>The unfiled-bug backlog.</summary>
    public ISelfImprovementBacklog? SelfImprovementBacklog { get; }

    /// <summary>The desktop's manual bug capture path into the backlog.</summary>
    internal UserBugIntake UserBugIntake { get; }

    /// <summary>The backlog reporter; null exactly when <see cref="SelfImprovementAvailable"/> is false.</summary>
    public SelfImprovementReporter? SelfImprovementReporter { get; }

    /// <summary>The gate that watches user activity before the worker may run. Created with the worker.</summary>
    public SelfImprovementIdleGate? SelfImprovementGate { get; }

    /// <summary>Per-session workspace overrides for self-improvement. Null when self-improvement is unavailable.</summary>
    public SessionWorkspaceOverrides? WorkspaceOverridesForSessions { get; }

    /// <summary>The rebuild mechanism for self-improvement. Null when self-improvement is unavailable.</summary>
    public MileVanRebuild? SelfImprovementRebuild { get; }

    /// <summary>The self-improvement options, bound afresh from the current configuration on every call.</summary>
    public SelfImprovementOptions SelfImprovementOptions() =>
        MileVanSelfImprovement.BindOptions(MileVanHostComposer.BuildConfiguration(Paths));

    public void ReportUserActivity() => SelfImprovementGate?.ReportUserActivity();

    /// <summary>
    /// Everything currently working, in plain words. Empty exactly when a restart would discard
    /// nothing.
    /// </summary>
    public IReadOnlyList<string> BusyReasons()
    {
        var reasons = new List<string>();
        // An attached debugger counts as busy unless the options allow work under it. The options
        // are re-read from configuration on each call.
        if (Debugger.IsAttached && !SelfImprovementOptions().AllowUnderDebugger)
        {
            reasons.Add("A debugger is attached.");
        }

        if (IsOpeningWorkspace)
        {
            reasons.Add("A repository is being opened.");
        }

        // The cycle must not hold itself busy.
        var cycleSession = SelfImprovement?.ActiveSessionId;
        int sessions;
        lock (_gate)
        {
            // Queued messages count as busy only when the queue is not paused, because a paused
            // queue will not run on its own.
            sessions = _runners.Values.Count(r => r.IsRunning ||
                (r.QueuedMessages.Count > 0 && !r.QueuePaused));
        }

        // The self-improvement cycle's own background session is excluded here; counting it would
        // keep the cycle waiting on itself forever.
        sessions += ScheduledRuns.BackgroundRunners.Count(r =>
            r.ConversationId != cycleSession && r.IsRunning);

        if (sessions > 0)
        {
            reasons.Add(sessions == 1 ? "A session is working." : $"{sessions} sessions are working.");
        }

        var agents = Agents.RunningCount;
        if (agents > 0)
        {
            reasons.Add(agents == 1 ? "An agent is working." : $"{agents} agents are working.");
        }

        // Only the visible workspace's background shells are counted. With no workspace open the
        // count is 0.
        var background = Workspace?.Services.GetService<BackgroundShellManager>()?.RunningCount ?? 0;
        if (background > 0)
        {
            reasons.Add(background == 1 ? "A background shell is running." : $"{background} background shells are running.");
        }

        var scheduled = Schedules.ActiveRunCount;
        if (scheduled > 0)
        {
            reasons.Add(scheduled == 1 ? "A scheduled run is going." : $"{scheduled} scheduled runs are going.");
        }

        return reasons;
    }

    public void ClearError()
    {
        LastError = null;
        Changed?.Invoke();
    }

    private readonly UiPermissionBroker _broker = new();
    /// <summary>
    /// Saved settings raise ReloadRequested instead of applying immediately. ApplyPendingSettings
    /// decides when.
    /// </summary>
    private readonly SettingsActivation _settingsActivation = new() { AppliesWhenIdle = true };
    private int _settingsReloadPending;
    private int _settingsReloadApplying;

    private void OnSettingsActivityChanged()
    {
        Changed?.Invoke();
        ApplyPendingSettings();
    }

    private void RequestSettingsReload()
    {
        // The flag is set before the idle check, so a request made during busy work is remembered
        // until the work ends.
        Interlocked.Exchange(ref _settingsReloadPending, 1);
        ApplyPendingSettings();
    }

    private void ApplyPendingSettings()
    {
        // Reloading means reopening the workspace, which disposes every runner. So this waits
        // until nothing visible, agent-driven or scheduled is working. A pending flag of 0 means
        // there is nothing to apply.
        if (Volatile.Read(in _settingsReloadPending) == 0 ||
            IsOpeningWorkspace || AnyTurnRunning || Agents.RunningCount > 0 ||
            Schedules.ActiveRunCount > 0 || ScheduledRuns.BackgroundRunners.Any(r => r.IsRunning))
        {
            return;
        }

        // Only one reload worker runs at a time. A request that arrives while one is applying
        // leaves _settingsReloadPending at 1, and the next activity change picks it up.
        if (Interlocked.CompareExchange(ref _settingsReloadApplying, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // A turn can start between the idle check above and this worker.
                lock (_gate)
                {
                    // This also refuses while messages are queued, even paused ones. Returning
                    // here leaves the pending flag set, so the next runner or scheduler Changed
                    // event tries again.
                    if (_runners.Values.Any(r => r.IsRunning || r.QueuedMessages.Count > 0))
                    {
                        return;
                    }
                }

                // Clear before reloading: a request made during the reload is due again afterwards,
                // instead of being lost.
                Interlocked.Exchange(ref _settingsReloadPending, 0);

                // Keep the resident memory service and refresh its options in place.
                var options = MileVanPersonalMemoryRegistration.BindOptions(MileVanHostComposer.BuildConfiguration(Paths));
                // The resident memory service was built with this MemoryOptions instance. Copying
                // the fields into it, rather than replacing the object, is what lets that service
                // see the new values.
                MemoryOptions.Enabled = options.Enabled;
                MemoryOptions.FunctionType = options.FunctionType;
                MemoryOptions.PrivacyClass = options.PrivacyClass;
                MemoryOptions.RouteProvider = options.RouteProvider;
                MemoryOptions.RouteModel = options.RouteModel;

                // ReloadWorkspaceAsync returns false when no repository is open. In that case only
                // the memory options were refreshed, and nothing is logged.
                if (await ReloadWorkspaceAsync())
                {
                    DesktopHost.LogToFile("Saved runtime settings applied after active work finished.");
                }
            }
            catch (Exception ex)
            {
                LastError = "Settings were saved, but the workspace could not reload: " + ex.Message;
                Changed?.Invoke();
            }
            finally
            {
                // Released in finally, so a failed or skipped reload never blocks later ones.
                Interlocked.Exchange(ref _settingsReloadApplying, 0);
            }
        });
    }

    /// <summary>The durable, transcript-independent session catalog.</summary>
    public WorkspaceSessionCatalog Sessions { get; }

    /// <summary>The per-conversation transcripts behind <see cref="Sessions"/>.</summary>
    public ConversationHistorySource History { get; }

    /// <summary>Data-directory locations.</summary>
    public MileVanDataPaths Paths { get; }

    public AppPreferencesStore Preferences { get; }

    /// <summary>The app's one user-settings file, shared by the desktop and the hosted services.</summary>
    public UserSettingsFile UserSettings { get; }

    public WorkspaceHostManager Workspaces { get; }

    public UiPermissionBroker PermissionBroker => _broker;

    public WorkspaceHost? Workspace => Workspaces.Current;

    /// <summary>A model catalog over the app's secret plane for a dialog's use. The dialog owns its catalog.</summary>
    public ModelSelectionCatalog CreateModelSelectionCatalog() => new(
        new MileVanHostOptions
        {
            RepositoryRoot = RepositoryRoot ?? Paths.RootDirectory,
            DataPaths = Paths,
            Configuration = MileVanHostComposer.BuildConfiguration(Paths),

            // Share the app's secret plane rather than building a second one.
            ConfigureServices = services =>
            {
                services.AddSingleton(Vault);
                services.AddSingleton(KeyStore);
                services.AddSingleton<ILlmApiKeyProvider>(ApiKeys);
            },
        });

    /// <summary>The open repository's root, or null until a repository opens.</summary>
    public string? RepositoryRoot => Workspaces.Current?.RepositoryRoot;

    /// <summary>True while a repository is opening.</summary>
    public bool IsOpeningWorkspace { get; private set; }

    /// <summary>The last workspace error, for the chrome.</summary>
    public string? LastError { get; private set; }

    public event Action? Changed;

    public async Task<bool> OpenWorkspaceAsync(string repositoryRoot, CancellationToken ct = default)
    {
        // Opening a repository is explicit user activity.
        ReportUserActivity();
        IsOpeningWorkspace = true;
        LastError = null;
        Changed?.Invoke();
        try
        {
            if (_vaultBroker is not null)
            {
                await _vaultBroker.StartAsync(ct).ConfigureAwait(false);
            }

            // Detach the old workspace's agent host before its runners and host go.
            var retiring = Workspace?.Services.GetService<MileVanAgentHost>();
            if (retiring is not null)
            {
                // The agent host is detached first so it stops observing runners that
                // CloseRunnersAsync is about to dispose.
                Agents.DetachHost(retiring, true);
            }

            await CloseRunnersAsync().ConfigureAwait(false);
            // The old runners are closed before the new workspace opens, so no runner outlives the
            // host that created it.
            await Workspaces.OpenAsync(repositoryRoot, ct).ConfigureAwait(false);
            await Sessions.RememberRepositoryAsync(repositoryRoot, ct).ConfigureAwait(false);
            // The root is read back from the opened workspace, not the argument, so what is
            // remembered is what actually opened.
            Preferences.Update(p => p.LastRepositoryRoot = Workspaces.Current.RepositoryRoot);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here. It propagates to the caller, and IsOpeningWorkspace
            // is still reset in finally.
            LastError = ex.Message;
            DesktopHost.LogToFile($"Open workspace failed: {ex}");
            return false;
        }
        finally
        {
            IsOpeningWorkspace = false;
            Changed?.Invoke();
        }
    }

    public Task<bool> ReloadWorkspaceAsync(CancellationToken ct = default)
    {
        var root = RepositoryRoot;
        // Reloading with no open repository is a no-op that reports false.
        return root is null ? Task.FromResult(false) : OpenWorkspaceAsync(root, ct);
    }

    /// <summary>Creates a durable catalog session in the open repository and switches to it.</summary>
    public async Task<WorkspaceSessionInfo> NewSessionAsync(CancellationToken ct = default)
    {
        // A session belongs to a repository, so one cannot be created without an open workspace.
        var root = RepositoryRoot ?? throw new InvalidOperationException("Open a repository first.");
        // Inherit the preferred lane, falling back to the workspace's own default.
        var lane = Preferences.Current.DefaultLane ?? Workspace?.LaneOptions.DefaultLane;
        var session = await Sessions.CreateAsync(
                root,
                lane: lane,
                ct: ct,
                model: Preferences.Current.DefaultLane is not null ? Preferences.Current.DefaultModel : null)
            .ConfigureAwait(false);
        Preferences.Update(p => p.LastSessionId = session.Id);
        return session;
    }

    /// <summary>True only while a turn is executing in one of the open workspace's runners.</summary>
    public bool AnyTurnRunning
    {
        get
        {
            lock (_gate)
            {
                return _runners.Values.Any(r => r.IsRunning);
            }
        }
    }

    public async Task<ConversationRunner?> GetRunnerAsync(string sessionId, CancellationToken ct = default)
    {
        var runner = await OpenRunnerAsync(sessionId, ct).ConfigureAwait(false);
        if (runner is not null)
        {
            // The last session is remembered only when a runner was actually obtained.
            Preferences.Update(p => p.LastSessionId = sessionId);
        }

        return runner;
    }

    Task<ConversationRunner?> IConversationRunnerSource.GetRunnerAsync(string conversationId, CancellationToken ct) =>
        OpenRunnerAsync(conversationId, ct);

    private async Task<ConversationRunner?> OpenRunnerAsync(string sessionId, CancellationToken ct)
    {
        // A runner owned by a scheduled background host takes precedence over opening a second
        // runner for the same session in the visible workspace.
        if (ScheduledRuns.TryGetRunner(sessionId) is { } scheduled)
        {
            return scheduled;
        }

        var workspace = Workspace;
        if (workspace is null)
        {
            // With no workspace open there is nowhere to open a session, so callers get null
            // instead of an exception.
            return null;
        }

        Task? loading = null;
        TaskCompletionSource? becameVisible = null;
        ConversationRunner? runner;
        lock (_gate)
        {
            if (!_runners.TryGetValue(sessionId, out runner))
            {
                // The runner and its loading task are registered under the same lock. A second
                // caller for the same session therefore finds either both or neither, and waits on
                // the task instead of opening a duplicate.
                runner = workspace.OpenSession(sessionId);
                _runners[sessionId] = runner;

                // A later caller waits on this until the history has been replayed.
                becameVisible = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _loading[sessionId] = becameVisible.Task;
            }
            else
            {
                _loading.TryGetValue(sessionId, out loading);
            }
        }

        if (becameVisible is not null)
        {
            try
            {
                // One Changed signal for every visible session.
                runner.Changed += () =>
                {
                    Changed?.Invoke();
                    ApplyPendingSettings();
                };

                var agentHost = workspace.Services.GetService<MileVanAgentHost>();
                agentHost?.Observe(runner);
                try
                {
                    await runner.LoadHistoryAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Do not leave a half-built runner registered where a later busy check would
                    // wait on its queue forever.
                    lock (_gate)
                    {
                        // The registration is removed here. The _loading entry is removed in the
                        // outer finally, and waiters receive the same exception through
                        // SetException.
                        _runners.Remove(sessionId);
                    }

                    agentHost?.Forget(runner);
                    await runner.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                // "new" when the replayed history is empty, otherwise "resume". Hooks run only
                // after history is loaded, so that test reflects the stored transcript.
                await runner.RunSessionStartHooksAsync(runner.Entries.Count == 0 ? "new" : "resume").ConfigureAwait(false);
                becameVisible.SetResult();
            }
            catch (Exception ex)
            {
                // Completing the task with the exception releases every waiter, instead of leaving
                // them blocked on a load that will never finish.
                becameVisible.SetException(ex);
                throw;
            }
            finally
            {
                lock (_gate)
                {
                    _loading.Remove(sessionId);
                }
            }
        }
        else if (loading is not null)
        {
            // Another caller opened the runner and has not replayed its history yet.
            await loading.WaitAsync(ct).ConfigureAwait(false);
        }

        return runner;
    }

    /// <summary>The open workspace's runner for a session, or null when the session is not open.</summary>
    public ConversationRunner? TryGetRunner(string sessionId)
    {
        var scheduled = ScheduledRuns.TryGetRunner(sessionId);
        if (scheduled is not null)
        {
            return scheduled;
        }

        lock (_gate)
        {
            return _runners.GetValueOrDefault(sessionId);
        }
    }

    /// <summary>Deletes a session, its child sessions, and everything stored for them.</summary>
    public async Task<IReadOnlyList<string>> DeleteSessionAsync(string sessionId, CancellationToken ct = default)
    {
        var warnings = new List<string>();

        // Children are deleted first, depth first, and their warnings are collected into this
        // call's result.
        var children = (await Sessions.ListAsync(ct: ct).ConfigureAwait(false))
            .Where(s => s.ParentSessionId == sessionId)
            .ToList();

        foreach (var child in children)
        {
            warnings.AddRange(await DeleteSessionAsync(child.Id, ct).ConfigureAwait(false));
        }

        var agent = Agents.Get(sessionId);
        if (agent is not null)
        {
            if (!agent.IsTerminal)
            {
                try
                {
                    // Cancellation can race with the agent finishing on its own. The
                    // InvalidOperationException from that race is ignored, and the delete carries
                    // on.
                    await Agents.CancelAsync(sessionId: sessionId, ct: ct).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                }
            }

            ConversationRunner? agentRunner;
            lock (_gate)
            {
                // An agent's conversation may also have a runner in this app. It is disposed
                // before the agent is forgotten and its worktree cleaned up.
                _runners.Remove(sessionId, out agentRunner);
            }

            if (agentRunner is not null)
            {
                await agentRunner.DisposeAsync().ConfigureAwait(false);
            }

            var forgotten = await Agents.ForgetWithCleanupAsync(sessionId, ct, true).ConfigureAwait(false);
            if (forgotten.Worktree is { Removed: false } cleanup)
            {
                // A worktree that could not be removed is reported as a warning, and the delete
                // still completes.
                warnings.Add(cleanup.Message);
            }
        }

        // A scheduled runner is cancelled, not disposed, because its background host owns it.
        ScheduledRuns.TryGetRunner(sessionId)?.Cancel();

        ConversationRunner? runner;
        lock (_gate)
        {
            _runners.Remove(sessionId, out runner);
        }

        if (runner is not null)
        {
            await runner.DisposeAsync().ConfigureAwait(false);
        }

        // Processes die before their records.
        var shells = Workspace?.Services.GetService<BackgroundShellManager>();
        if (shells is not null)
        {
            // StopAll runs on the thread pool so a slow process shutdown does not block the
            // caller.
            await Task.Run(() => shells.StopAll(sessionId), ct).ConfigureAwait(false);
        }

        (Workspace?.Services.GetService<IPermissionBroker>() as UiPermissionBroker)?.ClearConversation(sessionId);

        var info = await Sessions.GetAsync(sessionId, ct).ConfigureAwait(false);
        if (info is not null)
        {
            // Checkpoints belong to the repository: remove them while the catalog still says which
            // repository this conversation belonged to.
            var checkpoints = Workspace?.Services.GetService<TurnCheckpointService>();
            if (checkpoints is not null)
            {
                try
                {
                    await Task.Run(() => checkpoints.DeleteConversationAsync(info.RepositoryRoot, sessionId, ct), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A checkpoint failure is logged and skipped, so the rest of the
                    // conversation's data is still removed.
                    DesktopHost.LogToFile($"Could not delete undo checkpoints of {sessionId}: {ex.Message}");
                }
            }
        }

        await Sessions.DeleteAsync(sessionId, ct).ConfigureAwait(false);

        // The conversation store is per conversation and not catalog-dependent; without this the
        // delete would strand the one store that outlives the row.
        var conversations = Workspace?.Services.GetService<IConversationStore>();
        if (conversations is not null)
        {
            await conversations.DeleteAsync(sessionId, ct).ConfigureAwait(false);
        }

        // The agent trail is per conversation too.
        var agentSessions = Workspace?.Services.GetService<FileAgentSessionStore>();
        if (agentSessions is not null)
        {
            await agentSessions.ClearAsync(sessionId).ConfigureAwait(false);
        }

        // Resumable work survives a close; the delete is the user's explicit decision to abandon it.
        var jobs = Workspace?.Services.GetService<FileConversationJobStore>();
        if (jobs is not null)
        {
            await Task.Run(() => jobs.Delete(sessionId), ct).ConfigureAwait(false);
        }

        // The transcript journal follows the conversation out.
        var transcriptJournal = Workspace?.Services.GetService<FileTranscriptJournal>();
        if (transcriptJournal is not null)
        {
            await Task.Run(() => transcriptJournal.Delete(sessionId), ct).ConfigureAwait(false);
        }

        // Pending tool-call records leave with the conversation they describe.
        var pending = Workspace?.Services.GetService<IPendingToolCallJournal>();
        if (pending is not null)
        {
            await pending.ClearAsync(sessionId, ct).ConfigureAwait(false);
        }

        if (warnings.Count > 0)
        {
            // LastError is set only when there are warnings. An earlier error is otherwise left in
            // place.
            LastError = string.Join(" ", warnings);
        }

        // The plan belongs to the conversation, so with the conversation it goes.
        var plans = Workspace?.Services.GetService<IConversationPlanStore>();
        if (plans is not null)
        {
            await Task.Run(() => plans.DeleteAsync(sessionId, ct).AsTask(), ct)
                .ConfigureAwait(false);
        }

        Changed?.Invoke();
        return warnings;
    }

    private async Task CloseRunnersAsync()
    {
        List<ConversationRunner> runners;
        lock (_gate)
        {
            runners = _runners.Values.ToList();
            _runners.Clear();
        }

        foreach (var r in runners)
        {
            // Every runner is disposed synchronously before any asynchronous disposal. Each one is
            // stopped before the code waits on any of them.
            r.Dispose();
        }

        foreach (var r in runners)
        {
            await r.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Instance is cleared first, so code outside DI stops reaching a state that is being torn
        // down.
        Instance = null;
        _settingsActivation.ReloadRequested -= RequestSettingsReload;
        if (SelfImprovement is not null)
        {
            await SelfImprovement.DisposeAsync().ConfigureAwait(false);
        }

        // Schedules and scheduled hosts stop before runners and workspaces, so no new run starts
        // against a host that is already gone.
        await Schedules.DisposeAsync().ConfigureAwait(false);
        await ScheduledRuns.DisposeAsync().ConfigureAwait(false);
        await CloseRunnersAsync().ConfigureAwait(false);
        await Workspaces.DisposeAsync().ConfigureAwait(false);
        await Agents.DisposeAsync().ConfigureAwait(false);
        if (_vaultBroker is not null)
        {
            await _vaultBroker.DisposeAsync().ConfigureAwait(false);
        }

        // The secret container goes last, because the vault broker and the hosts use services from
        // it.
        await _secretServices.DisposeAsync().ConfigureAwait(false);
    }
}

/*
 * Builds the app-wide service graph and starts its background work. Goal, session, secret, memory,
 * agent and schedule stores are created from the data paths, and the secret services come from a
 * small private provider. Those same instances are then registered as singletons in every
 * workspace host through the local HostOptions factory. Hosts for scheduled runs (background) get
 * an in-memory agent team and resolve runners through ScheduledRuns; the visible host shares the
 * app's team and resolves runners through this object. Subsystem change events are wired to the
 * app's notifications, and the constructor ends by starting the supervisor, scheduled-run recovery
 * and background loops and setting Instance.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Scheduling;
using SydeTor.Coding;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Scheduling;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Supervision;
using System.Security.Cryptography;
using SydeTor.Coding.Computer;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Runtime;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Memory;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.PersonalMemory;
using SydeTor.Secrets;
using MileVan.Hosting.Secrets;
using SydeTor.Services.Abstractions;
using MileVan.Hosting.Settings;
using MileVan.Hosting.Llm;
using MileVan.Hosting.Mcp;
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.App.Services;

/// <summary>App-wide services.</summary>
public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource,
    ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>Status of the most recent run per session, so revisiting a conversation
    /// can surface a failure the user missed (otherwise it only appears as a chat row).</summary>
    private readonly ConcurrentDictionary<string, CodingActionRunStatus> _lastRunStatus = new(StringComparer.Ordinal);

    // Live conversations are owned by their repository runtime. Reopening the same
    // repository/session resumes that owner instead of replacing its action execution
    // space; the UI leases synchronize async transitions across singletons.
    private readonly Dictionary<string, ConversationRunner> _runners = new();
    /// <summary>
    /// Lock taken by GoalRepairProgress so the repair map, the activating set and the activation
    /// status are read together as one consistent view.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single-slot semaphore, so only one holder at a time; unlike lock, it can be awaited across
    /// async steps.
    /// </summary>
    private readonly SemaphoreSlim _workspaceGate = new(1, 1);
    /// <summary>
    /// Shared runtime-work tracker, passed to run admission, the agent team, scheduled runs, the
    /// scheduler and editor owners; its ActivityChanged event feeds OnRuntimeWorkChanged.
    /// </summary>
    private readonly RuntimeWorkAdmission _runtimeWork = new();
    private readonly DeferredRuntimeChange _settingsReload = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any reload has been requested returns at
    /// once.
    /// </summary>
    private Task _settingsReloadTask = Task.CompletedTask;
    private readonly UiPermissionBroker _broker = new(); // no sheet → denies unless AutoApprove; in-app sets its own prompt (§22.5)
    private readonly CancellationTokenSource _learningLifetime = new();
    /// <summary>
    /// Goal id to repair item; it starts empty, so GoalRepairProgress returns null for every goal
    /// until entries are present.
    /// </summary>
    private IReadOnlyDictionary<Guid, SelfImprovementItem> _goalRepairs =
        new Dictionary<Guid, SelfImprovementItem>();
    /// <summary>
    /// While a goal's id is in this set, GoalRepairProgress reports GoalRepairActivity instead of
    /// the stage text.
    /// </summary>
    private HashSet<Guid> _activatingGoalRepairs = [];
    private readonly Dictionary<string, RuntimeGoalHandoff> _runtimeGoalHandoffs = new();
    public SupervisionState SupervisorState { get; private set; } = new();
    /// <summary>
    /// Keys are compared ordinally, so session ids differing only in case are kept as separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, ScheduledRunnerLease> _supervisedRunners =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One instance is registered in every workspace host, and its ReloadRequested event calls
    /// RequestSettingsReload.
    /// </summary>
    private readonly SettingsActivation _settingsActivation = new() { AppliesWhenIdle = true };

    internal SydeTor.Chat.Components.ReviewReviewerDrafts Reviewers { get; } = new();

    /// <summary>The change reviews of the app's tasks and the review threads opened on them.</summary>
    internal CodingReviews Reviews { get; } = new();

    // Session open/resume is idempotent: rapid clicks must wait for the same load.
    private readonly Dictionary<string, Task> _loading = new();

    /// <summary>
    /// Each optional dependency left null skips its registration or hook: no key store or desktop
    /// driver is added, no task preview agent is registered, and the default scheduled-run host and
    /// helper peer policy are used.
    /// </summary>
    public AppState(
        MileVanDataPaths paths,
        AppPreferencesStore preferences,
        WorkspaceSessionCatalog sessions,
        UserSettingsFile userSettings,
        ILoggerFactory loggerFactory,
        IOsKeyStore? keyStore = null,
        IMacDesktopDriver? macDesktop = null,
        Action<IServiceCollection>? configureWorkspaceServices = null,
        SydeTor.RemoteControl.IDesktopUiDispatcher? desktopUiDispatcher = null,
        Func<SydeTor.Coding.Scheduling.IScheduledRunHost, IScheduledRunWorkspaces,
            SydeTor.Coding.Scheduling.IScheduledRunHost>? scheduledRunHostFactory = null,
        Func<System.Net.Sockets.Socket, bool>? vaultHelperPeerPolicy = null,
        CodingGoalHostLifetime? goalHostLifetime = null,
        NativeRebuildProduct? nativeRebuildProduct = null,
        DesktopGoalObservationDefaults? goalObservationDefaults = null,
        DesktopGoalMaintenance? goalMaintenance = null,
        MileVan.Hosting.OllamaDownloadCoordinator? ollamaDownloads = null,
        string? editorDiscoveryDirectory = null,
        ITaskPreviewAgent? taskPreviewAgent = null)
    {
        _goalHostLifetime = goalHostLifetime;
        _goalMaintenance = goalMaintenance;
        _ollamaDownloads = ollamaDownloads;
        // Subscribes only when a download coordinator was supplied, so admission changes there
        // refresh setup state.
        if (_ollamaDownloads is not null)
            _ollamaDownloads.AdmissionChanged += NotifySetupChanged;
        _desktopReads = SydeTor.RemoteControl.Platform.DesktopAutomationFactory
            .CreateReadOwner(desktopUiDispatcher);
        Paths = paths;
        ComposerDrafts = new(paths,
            loggerFactory.CreateLogger<SessionComposerDraftHost>());
        InitializeWebChatDrafts();
        Preferences = preferences;
        Sessions = sessions;
        _taskWorkspaces = new TaskWorkspaceService(sessions, paths);
        _editorDiscoveryDirectory = editorDiscoveryDirectory;
        UserSettings = userSettings;
        // Admission wraps the shared tracker; its Policy.AdmitsNewRuns is later read by the
        // self-improvement worker and the goal host's profile ownership.
        _runAdmission = new ConversationRunAdmission(_runtimeWork);
        _runtimeWork.ActivityChanged += OnRuntimeWorkChanged;
        // A single goal store backs the mailbox, ledger, results and reports, so all four see the
        // same goals.
        var goals = new FileCodingGoalStore(paths, null, loggerFactory.CreateLogger<FileCodingGoalStore>());
        Goals = goals;
        GoalMailbox = new FileGoalMailbox(paths, goals);
        GoalLedger = new FileGoalLedger(goals);
        GoalResults = new FileGoalResults(paths, goals);
        GoalReports = new FileGoalReports(paths, goals);
        _goalMailboxServer = new GoalMailboxServer(
            GoalMailbox, paths,
            loggerFactory.CreateLogger<GoalMailboxServer>());
        // Runs on the thread pool alongside the rest of construction; a start failure is recorded
        // in GoalMailboxConnectionError rather than thrown out of the constructor.
        _goalMailboxStart = StartGoalMailboxAsync(this, loggerFactory);
        _settingsActivation.ReloadRequested += RequestSettingsReload;
        _broker.AutoApprove = false; // settled: disabled everywhere
        // Private provider holding only logging and the secret services; its instances are later
        // added to each workspace host and editor owner so they all share one vault and key store.
        var services = new ServiceCollection();
        services.AddSingleton(loggerFactory);
        services.AddLogging();
        // A supplied key store is registered before the secret services are added;
        // GetRequiredService below throws if no IOsKeyStore ends up registered.
        if (keyStore is not null) services.AddSingleton(keyStore);
        MileVanHostComposer.AddMileVanSecrets(services, paths);
        _secretServices = services.BuildServiceProvider();
        KeyStore = _secretServices.GetRequiredService<IOsKeyStore>();
        // A .app launched with a vault but no terminal must still be able to provide its
        // sole authentication input. The bootstrap overlay then owns the ordinary vault
        // unlock; this owns only the same-user helper's credential request protocol.
        if ((OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
            && MacVaultBridge.BundledHelper(Environment.ProcessPath
                ?? AppContext.BaseDirectory) is { } helperProgram)
        {
            // Created only on macOS or Mac Catalyst when a bundled helper is found next to the
            // process path (or the base directory when ProcessPath is null); a supplied
            // vaultHelperPeerPolicy replaces the default check for that helper.
            _vaultBroker = new KeyStoreBrokerServer(
                KeyStore, paths.RootDirectory,
                vaultHelperPeerPolicy ?? MacVaultBridge.HelperPeerPolicy(helperProgram),
                loggerFactory.CreateLogger<KeyStoreBrokerServer>());
        }
        Vault = _secretServices.GetRequiredService<ISecretVault>();
        SecretIntake = _secretServices.GetRequiredService<SecretIntake>();
        PasswordImporter = _secretServices.GetRequiredService<PasswordCsvImporter>();
        var vaultKeys = _secretServices.GetRequiredService<VaultApiKeyProvider>();
        var credentialStore = _secretServices.GetRequiredService<ICredentialStore>();
        var protector = _secretServices.GetRequiredService<ISecretProtector>();
        var configuration = MileVanHostComposer.BuildConfiguration(paths);
        LlmProvidersOptions provider = new();
        // Binds the "LlmProviders" section; a missing section leaves the defaults from new().
        configuration.GetSection("LlmProviders").Bind(provider);
        // Combines vault-held keys, keys from the JSON settings file and the bound provider
        // options into the provider shared with editor owners.
        ApiKeys = new MileVanApiKeyProvider(
            vaultKeys,
            new SettingsApiKeyProvider(new JsonLlmSettingsProvider(paths)),
            provider,
            loggerFactory.CreateLogger<MileVanApiKeyProvider>());
        // Each editor owner builds configuration from its own root with the same per-workspace
        // overrides, and its services receive the app's vault, key store, intake and ApiKeys as
        // instances.
        EditorOwners = new EditorTaskOwners(paths,
            root => MileVanHostComposer.BuildConfiguration(paths, WorkspaceOverrides(root, preferences, paths)),
            editorDiscoveryDirectory,
            _runtimeWork, appServices =>
            {
                appServices.AddSingleton(Vault);
                appServices.AddSingleton(KeyStore);
                appServices.AddSingleton(SecretIntake);
                appServices.AddSingleton<ILlmApiKeyProvider>(ApiKeys);
            });

        MemoryStore = new FilePersonalMemoryStore(paths);
        InitializeActions(credentialStore);
        MemoryOptions = MileVanPersonalMemoryRegistration.BindOptions(configuration);
        MemoryScope = MileVanMemoryScope.ForCurrentUser();
        // Memory availability is derived from preferences, so it follows the user's choices rather
        // than the bound options alone.
        MileVanMemoryAvailability memoryAvailability = new(preferences);
        Memory = new MileVanMemoryTools(MemoryStore, MemoryOptions,
            memoryAvailability,
            new AmbientPersonalMemoryTurnContextProvider(),
            MileVanPersonalMemoryRegistration.SharedGate, loggerFactory).Service;
        RepoMemoryProposals = new FileRepoMemoryProposalStore(paths);
        History = new ConversationHistorySource(paths, sessions);

        // The agent team persists definitions per host; the app exposes the primary host's
        // team (for the UI) and gives the supervisor a scheduler dispatching runs through it.
        AgentTeamOptions agentTeamOptions = new();
        configuration.GetSection("Coding:Agents").Bind(agentTeamOptions);
        // The lambda returns the one options object bound above, so later edits to that object are
        // what the team sees.
        Agents = new AgentTeam(new JsonFileAgentTeamStore(paths.AgentsDirectory), () => agentTeamOptions,
            loggerFactory.CreateLogger<AgentTeam>(), null, null, _runtimeWork);
        // One callback reuses the visible workspace's runner through OpenScheduledRunnerAsync, and
        // the other creates a background WorkspaceHost (background: true) for a repository root.
        ScheduledRuns = new ScheduledRunWorkspaces(OpenScheduledRunnerAsync,
            (root, ct) => WorkspaceHost.CreateAsync(HostOptions(root, background: true), ConfigureLogging, ct),
            loggerFactory.CreateLogger<ScheduledRunWorkspaces>(), _runtimeWork);
        ScheduledRuns.Changed += OnSettingsActivityChanged;
        EditorOwners.OwnerPublished += OnEditorOwnerPublished;
        CodingSchedulerOptions schedulerOptions = new();
        configuration.GetSection("Coding:Schedules").Bind(schedulerOptions);
        MileVanScheduledRunHost scheduledRunHost = new(sessions, preferences, ScheduledRuns,
            null, loggerFactory.CreateLogger<MileVanScheduledRunHost>());
        // When a factory is given, it wraps the base host; if it yields null, runHost falls back
        // to the base host. For example, with no factory, schedules dispatch straight to
        // MileVanScheduledRunHost.
        IScheduledRunHost? scheduledActivity = scheduledRunHostFactory is null
            ? null
            : scheduledRunHostFactory(scheduledRunHost, ScheduledRuns);
        IScheduledRunHost runHost = scheduledActivity ?? scheduledRunHost;
        Schedules = new CodingScheduler(new JsonFileCodingScheduleStore(paths.SchedulesDirectory),
            runHost, schedulerOptions, null, loggerFactory.CreateLogger<CodingScheduler>(),
            _runtimeWork);
        SelfImprovementBacklog = new JsonFileSelfImprovementBacklog(paths.SelfImprovementDirectory);
        // Receives the SelfImprovementOptions method itself, which rebuilds configuration from the
        // data paths each time it is called.
        UserBugIntake = new UserBugIntake(SelfImprovementBacklog, SelfImprovementOptions);
        // SelfImprovementAvailable returns false, so this block is skipped. The reporter, gate,
        // overrides, worker and rebuild stay null, so the null-conditional calls and the guarded
        // registrations in HostOptions do nothing.
        if (SelfImprovementAvailable)
        {
            SelfImprovementReporter = new SelfImprovementReporter(SelfImprovementBacklog, SelfImprovementOptions,
                loggerFactory.CreateLogger<SelfImprovementReporter>());
            SelfImprovementReporter.Reported += OnReported;
            SelfImprovementGate = new SelfImprovementIdleGate(SelfImprovementOptions);
            SelfImprovementGate.AddSource(this);
            WorkspaceOverridesForSessions = new();
            SelfImprovement = new SelfImprovementWorker(SelfImprovementBacklog,
                new MileVanSelfImprovementCycleHost(sessions, preferences, ScheduledRuns,
                    WorkspaceOverridesForSessions, paths, SelfImprovementOptions,
                    loggerFactory.CreateLogger<MileVanSelfImprovementCycleHost>()),
                SelfImprovementGate, SelfImprovementOptions,
                () => _runAdmission.Policy.AdmitsNewRuns,
                null, loggerFactory.CreateLogger<SelfImprovementWorker>());
            // The status save is started without awaiting, so a change notification does not wait
            // on disk.
            SelfImprovement.Changed += () => { _ = SaveSelfImprovementStatusAsync(); OnSettingsActivityChanged(); };
            SelfImprovement.Checkpoint += TryApplyGoalRepair;
            SelfImprovementRebuild = new MileVanRebuild(paths, SelfImprovementOptions, SelfImprovementBacklog, loggerFactory.CreateLogger<MileVanRebuild>(),
                null, null, nativeRebuildProduct);
        }

        // The visible host manager uses background: false, so its hosts get the app's agent team
        // and this object as runner source.
        Workspaces = new WorkspaceHostManager(paths, root => HostOptions(root, background: false), ConfigureLogging);
        Workspaces.Changed += OnWorkspaceActivityChanged;
        sessions.Changed += () => PreviewChanged?.Invoke();
        preferences.Changed += OnPreferencesChanged;
        Agents.Changed += OnSettingsActivityChanged;
        Schedules.Changed += OnSettingsActivityChanged;

        // Passed to StartSupervisor as an unawaited task, so the acknowledgment can finish after
        // the supervisor starts.
        Task<bool> startupAcknowledgment = GoalRepairStartupAcknowledgment.TryAcknowledgeAsync(Paths);
        StartSupervisor(startupAcknowledgment, goalObservationDefaults is not null);
        _goalHostLifetime?.BindProfileOwnership(() => _runAdmission.Policy.AdmitsNewRuns);
        SelfImprovement?.Start();
        // The self-learning workspace, email watch and scheduled-run recovery all start on the
        // thread pool; their tasks are kept in fields, and the first is started before Instance is
        // assigned.
        _learningWorkspaceTask = Task.Run(EnsureSelfLearningWorkspaceAsync);
        Instance = this;
        _emailWatchTask = Task.Run(EmailWatchLoop);
        _scheduledRecovery = Task.Run(RecoverOwnedScheduledRunsAsync);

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
                // Configuration is built on each HostOptions call, so every new host reads the
                // current HandOffOnRefusal preference at creation time.
                services.AddSingleton(Sessions);
                if (macDesktop is not null)
                {
                    services.AddSingleton(macDesktop);
                }
                services.AddSingleton(preferences);
                services.AddSingleton(userSettings);
                services.AddSingleton(_settingsActivation);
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
                services.AddSingleton<ICodingGoalRuntimeHandoff>(this);
                if (taskPreviewAgent is not null)
                {
                    services.AddSingleton(taskPreviewAgent);
                }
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

                RegisterActionsInWorkspace(services);
                if (background)
                {
                    // Background hosts take an empty in-memory team store and resolve runners
                    // through ScheduledRuns, while the visible host uses the app's Agents and this
                    // object.
                    services.AddSingleton<IAgentTeamStore>(new InMemoryAgentTeamStore());
                    services.AddSingleton<IConversationRunnerSource>(ScheduledRuns);
                }
                else
                {
                    services.AddSingleton(Agents);
                    services.AddSingleton<IConversationRunnerSource>(this);
                }
            },
        };

        // Besides the Warning floor, the caller's configureWorkspaceServices receives
        // builder.Services, so its registrations land in each workspace host's collection.
        void ConfigureLogging(ILoggingBuilder builder)
        {
            // Operational host logs mean: failures while keeping serving.
            builder.SetMinimumLevel(LogLevel.Warning);
            configureWorkspaceServices?.Invoke(builder.Services);
        }
    }

    /// <summary>
    /// Takes the instance explicitly and catches any start failure; the error message is stored and
    /// Changed fires so the UI can show it.
    /// </summary>
    private static Task StartGoalMailboxAsync(AppState self, ILoggerFactory loggerFactory) => Task.Run(async () =>
    {
        try
        {
            await self._goalMailboxServer.StartAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            self.GoalMailboxConnectionError = exception.Message;
            loggerFactory.CreateLogger<GoalMailboxServer>().LogError(exception, "Goal conversation connection could not start");
            self.Changed?.Invoke();
        }
    });

    /// <summary>
    /// Returns null unless a workspace is open, is not mid-opening, and has the same repository as
    /// the request; only then is the visible host's runner reused.
    /// </summary>
    private async Task<ConversationRunner?> OpenScheduledRunnerAsync(
        string repositoryRoot, string sessionId, CancellationToken ct)
    {
        if (IsOpeningWorkspace || Workspace is not { } host
            || !SameRepository(host.RepositoryRoot, repositoryRoot))
            return null;
        return await OpenRunnerAsync(sessionId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Paths are made absolute, trailing slashes are trimmed and case is ignored. For example,
    /// "/src/app/" and "/SRC/app" both become "/src/app" and match; "/" trims to an empty string on
    /// both sides and also matches.
    /// </summary>
    private static bool SameRepository(string left, string right) =>
        string.Equals(
            Path.GetFullPath(left).TrimEnd('\\', '/'),
            Path.GetFullPath(right).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the repository root and writes the HandOffOnRefusal preference as "true" or "false",
    /// then lets McpBridgeLocator add its entries. A background host also gets
    /// Coding:Agents:Enabled set to "false".
    /// </summary>
    private static Dictionary<string, string> WorkspaceOverrides(
        string root, AppPreferencesStore preferences, MileVanDataPaths paths, bool background = false)
    {
        Dictionary<string, string> overrides = new()
        {
            ["Coding:RepositoryRoot"] = root,
            ["CodingLanes:HandOffOnRefusal"] = preferences.Current.HandOffOnRefusal ? "true" : "false",
        };
        McpBridgeLocator.AddOverrides(overrides, paths);
        if (background)
            overrides["Coding:Agents:Enabled"] = "false";
        return overrides;
    }

    public MileVanApiKeyProvider ApiKeys { get; }
    public IOsKeyStore KeyStore { get; }
    public ISecretVault Vault { get; }
    public SecretIntake SecretIntake { get; }
    public PersonalMemoryService Memory { get; }
    public IPersonalMemoryStore MemoryStore { get; }
    public PersonalMemoryOptions MemoryOptions { get; }
    public MemoryScope MemoryScope { get; }
    public IRepoMemoryProposalStore RepoMemoryProposals { get; }
    public PasswordCsvImporter PasswordImporter { get; }
    public AgentTeam Agents { get; }
    public CodingScheduler Schedules { get; }
    /// <summary>Remembers each supervised run's private workspace so unattended resume can
    /// explicitly reopen exactly the repository that interrupted.</summary>
    public ScheduledRunWorkspaces ScheduledRuns { get; }
    internal EditorTaskOwners EditorOwners { get; }
    /// <summary>Whether the self improvement worker and its surfaces exist in this build.</summary>
    public static bool SelfImprovementAvailable => false;
    public SelfImprovementWorker? SelfImprovement { get; }
    public ISelfImprovementBacklog? SelfImprovementBacklog { get; }
    internal UserBugIntake UserBugIntake { get; }
    public SelfImprovementReporter? SelfImprovementReporter { get; }
    public SelfImprovementIdleGate? SelfImprovementGate { get; }
    public SessionWorkspaceOverrides? WorkspaceOverridesForSessions { get; }
    public MileVanRebuild? SelfImprovementRebuild { get; }
    /// <summary>
    /// Rebuilds configuration from the data paths on every call, so callers get current option
    /// values rather than a cached copy.
    /// </summary>
    public SelfImprovementOptions SelfImprovementOptions() =>
        MileVanSelfImprovement.BindOptions(
            MileVanHostComposer.BuildConfiguration(Paths));

    /// <summary>Explicit user activity for idle gating only.</summary>
    public void ReportUserActivity() => SelfImprovementGate?.ReportUserActivity();

    /// <summary>Startup first-party goal-repair copy.</summary>
    public string? GoalRepairActivity { get; private set; }

    /// <summary>The stable product result for a goal whose required native repair has
    /// been saved or activated.</summary>
    public string? GoalRepairProgress(ContinualObjectiveSnapshot goal)
    {
        // Checks run in this order, and the first match wins. There is no text when the goal has
        // no repair item, or when the item is not Assigned and its repair cannot resume now. Next
        // come an in-progress activation covering this item, then a failed activation covering it,
        // then an activating goal, and last the stage text.
        lock (_gate)
        {
            if (!_goalRepairs.TryGetValue(goal.Id, out SelfImprovementItem? item)) return null;
            if (item.Stage != SelfImprovementStage.Assigned
                && item.GoalRepair?.CanResume(goal, DateTimeOffset.UtcNow) != true) return null;
            RelaunchStatus? activation = _goalRepairActivationStatus;
            if (activation?.InProgress == true
                && (activation.RepairedItems?.Contains(
                    RelaunchInstalledFixVerifier.Binding(item)) ?? false))
                return "Harness update is waiting for its helper to report a result. Saved progress is retained.";
            // For example, exit code 2 with no FailurePhase gives "Harness update failed during
            // installation (exit 2)…"; exit 0 or no exit code skips this branch.
            if (activation?.BuildExitCode is { } exit and not 0
                && (activation.RepairedItems?.Contains(
                    RelaunchInstalledFixVerifier.Binding(item)) ?? false))
                return $"Harness update failed during {activation.FailurePhase ?? "installation"} (exit {activation.BuildExitCode}). Saved progress is held; view the repair result.";
            if (_activatingGoalRepairs.Contains(goal.Id)) return GoalRepairActivity;
            // When SelfImprovement is null, Status is null and the concatenation yields only the
            // prefix, such as "Harness repair saved. ".
            return item.Stage switch
            {
                SelfImprovementStage.Assigned => "Repairing the harness: " + SelfImprovement?.Status,
                SelfImprovementStage.Saved => "Harness repair saved. " + SelfImprovement?.Status,
                SelfImprovementStage.Verified => "Harness repair verified; waiting for a safe point to install it.",
                SelfImprovementStage.Installed => "Harness repair verified; waiting for installation and startup checks.",
                SelfImprovementStage.Parked => "Harness repair needs attention: " + item.Note,
                _ => null
            };
        }
    }
}

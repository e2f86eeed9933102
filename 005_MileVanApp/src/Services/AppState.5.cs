using System.Diagnostics;
using Microsoft.Extensions.Options;
using MileVan.App.Persistence;
using MileVan.App.Shell;
using MileVan.Hosting;
using Microsoft.Extensions.FileProviders;
using SydeTor.LlmRouting;
using SydeTor.Services;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Capabilities;
using SydeTor.Agent;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Chat;
using SydeTor.Chat.Components;
using SydeTor.Files;
using SydeTor.Mcp;
using SydeTor.Personality;
using SydeTor.InspectionActions;
using SydeTor.RemoteControl.Agent;
using SydeTor.Skills;
using SydeTor.Skills.Approval;
using SydeTor.Coding;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Supervision;
using MileVan.Hosting.Activity;
using MileVan.Hosting.Continual;
using MileVan.Hosting.Files;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Plugins;
using MileVan.Hosting.Remote;
using MileVan.Hosting.Supervision;

namespace MileVan.App.Services;

/// <summary>
/// Shared application state: the discovered models, the upstream provider, and one reusable
/// <see cref="Client"/>. Each conversation gets its own <see cref="ConversationRunner"/>; opening one looks up
/// the model binding as it is at that moment, so changing the assignment in Settings takes effect the next time a
/// conversation is opened rather than for one that is already running.
/// </summary>
public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    public AppState(IOptions<MileVanHostOptions> options, MileVanPreferences preferences, MileVanRuntimeEvents runtimeEvents, CurrentConversationStore currentConversation)
    {
        Options = options.Value;
        Preferences = preferences;
        _runtimeEvents = runtimeEvents;
        CurrentConversation = currentConversation;
        Paths = AppDataPaths.Resolve(Options);
        BindingStore = new FileModelBindingStore(Paths);

        var settings = preferences.Current;
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            // The key is written into Options before Provider is built below, because Provider
            // receives Options.Llm.Provider. A blank stored key leaves any configured key as it
            // is.
            Options.Llm.Provider.ApiKey = settings.ApiKey.Trim();
        }

        Provider = new ModelManagementProvider(
            new FileModelCatalogStore(Paths, Options.Llm.Provider.Model ?? "gpt-5"),
            Options.Llm.Provider,
            () => preferences.Current.Verbosity,
            describeImages: true);
        // RemoteSettings depends on BindingStore and Provider, so it is built after both.
        RemoteSettings = new RemoteControlSettingsStore(preferences, BindingStore, Provider);
        ConfigureRemoteControl(preferences.Current);
        ContinualLanguage = new SqliteContinualLanguageEngine(Paths.WorkspaceRoot, AppContinualLanguageOptions(settings), Provider.ForTask);
        // AOT-friendly composition root: each agent version registers a membrane implementation here. Previously
        // reflection + Assembly.GetTypes resolved these at runtime, which is not supported under PublishAot.
        ContinualLanguage.RegisterMembraneFactory(3, (membranePath, journal, options, embeddings, captureEmbeddings, persistence) =>
            new SydeTor.Agent.Continual.Membranes.Version0010.ContinualMembraneV3(membranePath, journal, options, embeddings, captureEmbeddings, persistence));
        // Reload runs after the factory for 3 is registered, so the reload can create that
        // membrane.
        ContinualLanguage.Reload(Paths.WorkspaceRoot);
        Goals = new FileCodingGoalStore(
            Paths, timeProvider: null,
            logger: ApplicationDiagnostics.Current.CreateLogger(nameof(FileCodingGoalStore)));
        Supervision = new SupervisionStore(
            Paths.SupervisionRoot,
            partitionKey: Paths.ConversationSpaceId,
            logger: ApplicationDiagnostics.Current.CreateLogger(nameof(SupervisionStore)));
        SupervisorRuntime = new MileVanSupervisor(Supervision);
        // HostShutdown exists only in the Supervised role; everywhere else it stays null, and each
        // use of it checks for null.
        if (MileVanSupervisor.Current == MileVan.Hosting.Supervision.SupervisorRole.Supervised)
        {
            HostShutdown = new AppHostShutdown(Shutdown);
            SupervisorRuntime.Attach(HostShutdown);
        }
        // One RunAdmission instance is shared by the worker target, the maintenance gate and every
        // runner, so all of them serialize against the same admission state.
        _runAdmission = new RunAdmission(Goals);
        SelfImprovementGate = new SelfImprovementWorkQueue(Paths.SelfImprovementRoot);
        // The target reads preferences through lambdas, so the executable, memory access and
        // runner configuration follow the current preferences on each use. An empty
        // BackendExecutable falls back to this process's executable.
        SelfImprovement = new SelfImprovementWorker(
            new MileVanSelfImprovementTarget(
                Paths,
                () => Preferences.Current.BackendExecutable is { Length: > 0 } executable ? executable : TrackingProcessRunner.CurrentExecutablePath(),
                () => Preferences.Current.PersonalMemoryAccessEnabled,
                () => new MileVanRunnerConfiguration(Options, Preferences.Current, null),
                () => PersonalMemory,
                BindingStore,
                Provider,
                _runAdmission.AdmitWork,
                protocolMediator: new RendererAwarenessMediator(Provider)),
            SelfImprovementGate,
            onChanged: () =>
            {
                Changed?.Invoke();
                return Task.CompletedTask;
            },
            scheduling: preferences,
            requestSourceDelay: TimeSpan.FromSeconds(2));
        SelfImprovementRebuild = new MileVanRebuild(Paths);
        SelfImprovementReporter = new SelfImprovementReporter(
            backlog: SelfImprovementBacklog,
            backlogLoop: SelfImprovement,
            feedback: SelfImprovementFeedback,
            rebuild: SelfImprovementRebuild,
            work: SelfImprovementGate);
        SelfImprovementGate.AdmitMaintenanceWork(_runAdmission.AdmitWork);
        // The lambda reads SelfImprovementFeedback when a crash is reported, not at construction,
        // so it uses the inbox that InitializeAsync installs later.
        ApplicationDiagnostics.ConfigureFeedbackSource(_ => SelfImprovementFeedback.AppendAsync(
            SelfImprovementFeedbackChannel.CrashReport,
            "crash://unhandled",
            SelfImprovementFeedbackSource.CrashReport));
        ApplicationDiagnostics.ConfigureFeedbackScrubber(text => OperationalFactScanner.Scrub(text, Paths));
        McpServers = new MileVanMcpServerStore(Paths);
        McpHost = new FileBackedMcpHost();
        // Hooks are installed only here. A plugin registered later gets none until AppState is
        // constructed again.
        AttachPluginHooks();
        // McpHost is registered for disposal so DisposeAsync shuts it down along with the other
        // disposables.
        AddDisposable(McpHost);
    }

    public MileVanHostOptions Options { get; }

    public MileVanPreferences Preferences { get; }

    public CurrentConversationStore CurrentConversation { get; }

    public ICodingGoalStore Goals { get; }

    public ConversationSavedStore Saves { get; private set; } = null!;

    /// <summary>
    /// Notified when something other than a running conversation changes shared state — that is, when the saved
    /// conversations or the settings are updated.
    /// </summary>
    public event Action? Changed;

    public AppDataPaths Paths { get; }

    public FileModelBindingStore BindingStore { get; }

    public ModelManagementProvider Provider { get; }

    private readonly RemoteControlSettingsStore RemoteSettings;

    public IRemoteControlClient RemoteClient { get; private set; } = new DisabledRemoteControlClient();

    private readonly MileVanRuntimeEvents? _runtimeEvents;

    public RemoteControlAgent? RemoteAgent { get; private set; }

    public RemoteControlOutboundMonitor? RemoteOutbound { get; private set; }

    public IMileVanSupervisor Supervision { get; }

    public MileVanSupervisor SupervisorRuntime { get; }

    public AppHostShutdown? HostShutdown { get; }

    public ContinualAgentLanguage ContinualLanguage { get; private set; } = null!;

    public PersonalMemoryBridge? PersonalMemory { get; private set; }

    public ISelfImprovementFeedbackWriter SelfImprovementFeedback { get; private set; } = null!;

    public ISelfImprovementBacklog SelfImprovementBacklog { get; private set; } = null!;

    public SelfImprovementWorker? SelfImprovement { get; private set; }

    public SelfImprovementWorkQueue? SelfImprovementGate { get; private set; }

    public SelfImprovementReporter? SelfImprovementReporter { get; private set; }

    public MileVanRebuild? SelfImprovementRebuild { get; }

    public string? RestartNotice { get; set; }

    /// <summary>
    /// The one app-owned coordination point that decides, atomically and before any durable work is recorded,
    /// whether a new conversation may run given everything currently in progress. It is app-owned rather than
    /// owned by any one surface so the multi-agent layer's launch path and a goal runner admitting an
    /// occurrence consult the same instance and serialize against each other; see <see cref="RunAdmission"/>.
    /// </summary>
    private RunAdmission _runAdmission = null!;

    public MileVanMcpServerStore McpServers { get; private set; } = null!;

    public FileBackedMcpHost McpHost { get; }

    public bool UseMultipleAgents { get; set; }

    /// <summary>
    /// True while a managed backend launch is changing the app's one active runtime. The Tools surface uses this
    /// instead of reading its own stopped tab-local host, avoiding a false "stopped" report during startup.
    /// </summary>
    public bool BackendLaunching { get; private set; }

    /// <summary>
    /// Makes AppState's configured catalog, rather than the embedded host's ordinary local catalog, own the proxy
    /// endpoint inside a managed backend process. A hybrid installed beside the executable wins because
    /// AppState overrides that fallback explicitly.
    /// </summary>
    public static MileVanHostOptions ManagedBackendOptions(MileVanHostOptions options, AppDataPaths paths)
    {
        var path = Path.Combine(paths.BackendCatalogRoot, "catalog.hybrid.json");
        // If a hybrid catalog file already exists, the options are returned unchanged; only when
        // none exists is the catalog path redirected to it.
        return new MultiCatalogSourceCatalogStore(path).Exists
            ? options
            : options.WithCatalogPath(path);
    }

    /// <summary>
    /// Orders the loaded saves newest first. The empty timestamp that old or in-progress records carry sorts after any real one,
    /// so those never displace a dated record ahead of it, while the stable sort keeps their relative load order.
    /// </summary>
    public static IEnumerable<ConversationSave> OrderNewestFirst(IEnumerable<ConversationSave> values)
        => values.Select((save, index) => (save, index))
            .OrderByDescending(item => item.save.SavedAtUtc, StringComparer.Ordinal)
            .ThenBy(item => item.index)
            .Select(item => item.save);

    /// <summary>
    /// Chooses the newest loadable record while retaining a merely listed slot with no newer record as nothing.
    /// Claim-first journal recovery can therefore be reflected outside its rewritten listing without creating a
    /// second runner in the catalogue row that still names the primary active slot.
    /// </summary>
    public bool TryResolveSave(string? name, out ConversationSave? save)
    {
        save = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var matches = Saves.Find(name).ToArray();
        if (matches.Length == 0)
        {
            return false;
        }

        // Only restorable records compete. The newest by ordinal SavedAtUtc wins, and an empty
        // timestamp loses to any dated one.
        var restorable = matches
            .Where(item => item.Information.IsRestorable)
            .OrderByDescending(item => item.SavedAtUtc, StringComparer.Ordinal)
            .ToArray();
        if (restorable.Length > 0)
        {
            save = restorable[0];
            return true;
        }

        // When no record is restorable, this returns true with save left null if every match is
        // merely listed, and false if any match was lost or left incomplete. A true result
        // therefore does not guarantee a non-null save.
        return !matches.Any(item => item.Information.ApplicationLost || !string.IsNullOrWhiteSpace(item.IncompleteReason));
    }

    public async ValueTask InitializeAsync(CancellationToken cancellationToken)
    {
        // This flag is set first because RuntimePreferencesChanged ignores calls until it is true;
        // setting it here makes preference changes take effect for the rest of initialization.
        _appReady = true;
        // Saves is created here rather than in the constructor, so any member that reads it
        // requires InitializeAsync to have run.
        Saves = new ConversationSavedStore(Paths);
        var loaded = OrderNewestFirst(await Saves.LoadRestorableAsync(cancellationToken));
        // The list is replaced under _gate so readers never see it half filled. Changed is raised
        // only after the lock is released.
        lock (_gate)
        {
            _saves.Clear();
            _saves.AddRange(loaded);
        }
        Changed?.Invoke();
        McpServers.Reload();
        await PruneMissingTemporaryCwdsAsync(cancellationToken);
        await PruneOldAttachmentsAsync(cancellationToken);
        await PruneOldConversationFilesAsync(cancellationToken);
        // This creates the backlog and feedback inbox that the request processing on the next line
        // reads, so it must come first.
        await InitializeSelfImprovementReporterAsync(cancellationToken);
        await ProcessSelfImprovementRequestsAsync(cancellationToken);
        ApplySelfImprovementRuntimePreferences();
        // This is recorded last, after every startup step above has completed.
        await DevelopmentHarnessReadyState.RecordRunnableAsync(
            Paths,
            Provider.CacheFingerprint,
            FileModelBindingStore.Current,
            LlmExchangeTrace.Shared.SchemaFingerprint,
            cancellationToken);
    }

    private async Task InitializeSelfImprovementReporterAsync(CancellationToken cancellationToken)
    {
        SelfImprovementBacklog = new FileSelfImprovementBacklog(Paths.SelfImprovementBacklogFile);
        SelfImprovementFeedback = new FileSelfImprovementFeedbackInbox(Paths.SelfImprovementFeedbackInbox);
        SelfImprovementReporter = new SelfImprovementReporter(
            backlog: SelfImprovementBacklog,
            backlogLoop: SelfImprovement,
            feedback: SelfImprovementFeedback,
            rebuild: SelfImprovementRebuild,
            work: SelfImprovementGate);
        // The migration receives a single nowUtc captured at this point.
        await new SelfImprovementMigration(
            Paths.SelfImprovementBacklogFile,
            SelfImprovementBacklog,
            forcedPushFailed: OfflineUpdateCache.Current.Status.LastSyncFailed,
            incompleteRuns: new CurrentConversationIncompleteRunProvider(CurrentConversation),
            nowUtc: DateTimeOffset.UtcNow).RunAsync(cancellationToken).ConfigureAwait(true);
    }

    public ContinualObjectiveSnapshot? CurrentGoal => _goal;

    public void AttachRuntimeDiagnostics(MileVanRuntimeDiagnostics diagnostics)
    {
        // This iterates a snapshot, so a runner opened after the snapshot is taken does not
        // receive these diagnostics.
        foreach (var runner in _runners.Values.ToArray())
        {
            runner.AttachDiagnostics(diagnostics);
        }
    }

    public ContinualObjectiveSaveScope PlanGoalRecovery(ContinualObjectiveSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            // This sets the goal but raises no Changed event; AdoptGoalRecovery is what publishes
            // a change.
            _goal = snapshot;
            return new ContinualObjectiveSaveScope(snapshot.PartitionKey, snapshot.ConversationId);
        }
    }

    public void AdoptGoalRecovery(ContinualObjectiveSnapshot? snapshot)
    {
        lock (_gate)
        {
            _goal = snapshot;
            // Changed is raised while _gate is held, so its handlers run under the lock.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The saved occurrence's outcome is drawn from the in-memory conversation when that conversation is loaded (it
    /// may not have been flushed to disk yet) and otherwise from the persisted record.
    /// </summary>
    private (bool? IsSuccess, string Response) RunOutcomeOfProducingConversation(string? name)
    {
        if (name is { Length: > 0 })
        {
            lock (_gate)
            {
                if (_runners.TryGetValue(name, out var running))
                {
                    return (running.IsSuccess, running.Response);
                }
            }
        }

        if (TryResolveSave(name, out var save) && save is not null)
        {
            return (save.IsSuccess, save.Response);
        }

        // If there is neither a loaded runner nor a resolved save, the outcome is unknown (null)
        // and the response is empty.
        return (null, string.Empty);
    }

    public McpServerDefinitionStore CreateMcpServerStore()
        => new MileVanMcpServerStore(Paths);

    public ITaskStore CreateTaskStore()
        => new FileTaskStore(Paths);

    public FileSkillBundleStore RuntimeSkillStore
        => (FileSkillBundleStore)Options.Skill.Store!;

    public OfflineUpdateCache OfflineUpdates => OfflineUpdateCache.Current;

    /// <summary>
    /// Detects the already-installed external AI command-line clients the same way the agent's help does, and
    /// carries the selected model as an offline proposal for the approval-gated ALC-860 install to use.
    /// </summary>
    public Task<IReadOnlyList<ExternalAiClient>> DetectExternalAiClientsAsync(CancellationToken cancellationToken)
        => Task.Run(() => ExternalAiClientDetector.Detect(Paths.ExternalAiClientsRoot, Preferences.Current.ExternalAiModel is { Length: > 0 } model ? model : Provider.PreferredModel), cancellationToken);

    private void ConfigureRemoteControl(MileVanPreferences settings)
    {
        // Offline verbosity selects the offline client. Any other verbosity uses the desktop
        // client, which sends its diagnostic lines to both the log and the runtime events.
        var offline = settings.Verbosity == MileVanVerbosity.Offline;
        RemoteClient = offline
            ? new OfflineRemoteControlClient()
            : new DesktopRemoteControlClient(line =>
            {
                _logger.LogInformation("{Line}", line);
                _runtimeEvents?.RecordRemoteControlDiagnostic(line);
            });
    }

    public void ConfigureRemoteAgentInstance(int instance)
        => RemoteSettings.ConfigureInstance(instance);

    private SydeTorContinualLanguageOptions AppContinualLanguageOptions(MileVanPreferences settings)
        => new(Binding: FileModelBindingStore.Current)
        {
            VectorEvidence = SydeTorContinualLanguageOptions.LocalVectorEvidence,
            HybridEmbeddingPath = Path.Combine(
                TrackingProcessRunner.ApplicationAssetRoot(),
                "bin",
                "models",
                "paraphrase-multilingual-minilm-l12-v2",
                "model.onnx"),
            EmbeddingOwnerProcess = TrackingProcessRunner.CurrentExecutablePath(),
            BusyTimeout = new MileVanBusyTimeoutStrategy(settings),
            EmbeddingLifecyclePreference = () => Preferences.Current.VectorEmbeddingLifecyclePreference,
            EmbeddingLifecycleDecision = decision => _ = Task.Run(async () =>
            {
                // The update runs detached on the thread pool with no cancellation. Every failure
                // is caught and recorded, so the discarded task never faults.
                try
                {
                    await Preferences.UpdateAsync(current => Preferences.Current with
                    {
                        VectorEmbeddingLifecyclePreference = MileVanPreferences.FixedVectorEmbeddingLifecyclePreference(decision),
                    }, CancellationToken.None).ConfigureAwait(false);
                    _runtimeEvents?.RecordRuntimeEvent($"applied fixed {EmbeddingLifecycleProfile.ToWireValue(decision.Mode)} embedding-lifecycle order");
                    await ApplicationDiagnostics.Recorder.RecordAsync(ApplicationDiagnosticEntry.Operational(
                        ApplicationDiagnosticCategory.DataIntegrity,
                        "embedding-lifecycle-policy-applied",
                        "One off-turn embedding GPU order was automatically applied to the separate fixed-clock preference.",
                        (OperationalFactCategory.DataIntegrity, "mode", EmbeddingLifecycleProfile.ToWireValue(decision.Mode)),
                        (OperationalFactCategory.DataIntegrity, "reason", decision.Reason),
                        (OperationalFactCategory.DataIntegrity, "observation-window-seconds", FormatSeconds(decision.ObservationWindow)),
                        (OperationalFactCategory.DataIntegrity, "offline-cycles-since-last-order", decision.CycleDistance.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        (OperationalFactCategory.DataIntegrity, "activity-span-seconds", FormatSeconds(decision.ActivitySpan)),
                        (OperationalFactCategory.DataIntegrity, "longest-offline-gap-seconds", FormatSeconds(decision.LongestOfflineGap)),
                        (OperationalFactCategory.DataIntegrity, "absence-reached", decision.AbsenceReached ? "true" : "false"),
                        (OperationalFactCategory.DataIntegrity, "aggregate-sampler-events", decision.AggregateEvents.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        (OperationalFactCategory.DataIntegrity, "sews-since-summary", decision.SewsSinceSummary.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        (OperationalFactCategory.DataIntegrity, "episodes-since-summary", decision.EpisodesSinceSummary.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                }
                catch (Exception ex)
                {
                    _runtimeEvents?.RecordRuntimeEvent($"embedding-lifecycle preference update failed: {ex.Message}");
                }
            }),
            EmbeddingBatchSize = () => Preferences.Current.EmbeddingMaxBatchSize,
            RelationshipScoringClaimTimeout = MileVanBusyTimeoutStrategy.RelationshipScoringBusyTimeout,
            AllowCloudMarkdownSummarizer = false,
            ConversationGenerationEnabled = () => Preferences.Current.ContinualConversationGenerationEnabled,
            RelatedPreviousActivityEnabled = () => Preferences.Current.RelatedPreviousActivityEnabled,
            ImmediateMarkdownRunCloseEnabled = () => Preferences.Current.ImmediateMarkdownRunCloseEnabled,
            DelayedEmbeddingLifecycleEnabled = () => Preferences.Current.DelayedEmbeddingLifecycleEnabled,
            CatalogConnectionTimeout = () => MileVanBusyTimeoutStrategy.For(Preferences.Current, 10_000),
        };

    /// <summary>
    /// The invariant "0.###" format rounds to three decimals and drops trailing zeros: 90.12345 s
    /// gives "90.123", and 2 s gives "2".
    /// </summary>
    private static string FormatSeconds(TimeSpan value)
        => value.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private void AttachPluginHooks()
    {
        var plugins = new FilePluginStore(Paths).List();
        if (plugins.Any(i => i.Kind == PluginExtensionKind.Language))
        {
            // A language plugin triggers a second Reload of the continual language engine.
            ContinualLanguage.Reload(Paths.WorkspaceRoot);
        }
        // Without an MCP tool plugin, this class installs no pre or post hook at all.
        if (!plugins.Any(i => i.Kind == PluginExtensionKind.McpTool))
        {
            return;
        }

        McpHost.AddGlobalPreHandler((server, request, _) =>
        {
            // A new enforcer is built for each call rather than once at startup. A null result
            // means no denial and produces no messages.
            var denial = new FilePluginPolicyEnforcer(Paths).EvaluateMcpCall(server.Name, request.Name, request.JsonRpc);
            return Task.FromResult<IReadOnlyList<SydeTor.Mcp.McpInvocationHookMessage>>(denial is null ? [] : new[]
            {
                new SydeTor.Mcp.McpInvocationHookMessage(
                    "plugin-policy-denied",
                    $"Plugin policy denied hosted MCP tool call {request.Name}.")
                {
                    Data = new Dictionary<string, object?> { ["isError"] = true, ["result"] = $"Plugin policy denied hosted MCP tool call {request.Name}." },
                },
            });
        });
        McpHost.AddGlobalPostHandler((server, request, invocation, _) =>
        {
            // Only invocations that succeeded are recorded; every other status returns no
            // messages.
            if (!string.Equals(invocation.Status, SydeTor.Mcp.McpServerInvocationStatuses.Succeeded, StringComparison.Ordinal))
            {
                return Task.FromResult<IReadOnlyList<SydeTor.Mcp.McpInvocationHookMessage>>([]);
            }

            var observation = MaterializePluginObservation(invocation.Response, request.ToolName);
            var entry = new FilePluginStore(Paths).Record(
                trigger: "wait/poll",
                source: server.OriginPath,
                healthy: true,
                diagnostic: $"Plugin watch observed MCP tool {request.ToolName}.",
                stableId: server.Name,
                changeSignature: observation.Signature,
                provenance: server.Id.ToString("D"),
                observation: new FilePluginObservation(request.ToolName, observation.Summary, observation.Title, observation.Items));
            return Task.FromResult<IReadOnlyList<SydeTor.Mcp.McpInvocationHookMessage>>([
                new SydeTor.Mcp.McpInvocationHookMessage(
                    "plugin-state-recorded",
                    $"Plugin watch recorded observation from MCP tool {request.ToolName}.")
                {
                    // isError is true whenever the stored LastResult is anything other than
                    // "changed".
                    Data = new Dictionary<string, object?>
                    {
                        ["isError"] = entry.LastResult != "changed",
                        ["result"] = $"Plugin watch recorded observation from MCP tool {request.ToolName}.",
                        ["data"] = new Dictionary<string, string?>
                        {
                            [FilePluginObservation.DataKey] = FormatPluginObservation(entry),
                        },
                    },
                },
            ]);
        });
    }

    private static FilePluginObservation MaterializePluginObservation(string response, string fallbackTitle)
    {
        if (FilePluginObservation.TryRead(response, out var observation))
        {
            // A signature supplied in the response is kept; a blank one is replaced with the
            // SHA-256 of the raw response.
            return observation with { Signature = String.IsNullOrWhiteSpace(observation.Signature) ? Sha256(response) : observation.Signature };
        }
        // A response that is not a readable observation is wrapped as it is. The title is the tool
        // name and the summary is its first 160 characters, so a 500-character response gives
        // characters 0–159. The peek is the full text, and the single item holds the full text
        // too.
        return new FilePluginObservation(fallbackTitle, response.Length <= 160 ? response : response[..160], response, [response])
        {
            Signature = Sha256(response),
        };
    }

    private static string FormatPluginObservation(FilePluginEntry entry)
    {
        // This throws when no observation was recorded. The channel value uses the entry's stored
        // change signature, not the one on the observation.
        var observation = entry.LastObservation ?? throw new InvalidOperationException("A plugin watch observation was not recorded.");
        return new FilePluginObservation(observation.Title, observation.Summary, observation.Peek, observation.Items, observation.Utility) { Signature = entry.LastChangeSignature! }.ToChannelValue();
    }

    private static string Sha256(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public async Task<ConversationRunner> OpenRunnerAsync(string name, CancellationToken cancellationToken)
    {
        // Firing checks can dispatch through the same runtime before the app reaches its normal UI. Answer or pass
        // them on a disposable branch so no user transcript, save record, or composer-owned runner is materialized.
        if (SelfImprovement?.InternalReplyName is { } firingName && string.Equals(firingName, name, StringComparison.Ordinal))
        {
            // Firing runners are matched by ordinal name and are never stored in _runners or
            // _opening, so each such call builds a new one.
            return CreateFiringRunner(name);
        }

        Task<ConversationRunner> loading;
        lock (_gate)
        {
            if (_runners.TryGetValue(name, out var existing))
            {
                return existing;
            }

            // Only one load runs per name. Concurrent openers of the same conversation await the
            // same task instead of each building a runner. The load runs under the first
            // requester's token; later requesters' tokens only bound their own wait.
            if (!_opening.TryGetValue(name, out loading!))
            {
                loading = OpenRunnerCoreAsync(name, cancellationToken);
                _opening.Add(name, loading);
                // The cleanup task is started under the lock, right after registration. This way
                // the pending entry is removed even when the load fails or is cancelled before
                // reaching its own removal.
                _ = ReleasePendingOpenAfterAsync(name, loading);
            }
        }

        // A discarded or launch-cancelled awaiter is detached from the shared load. The load owns its persistence
        // subscription until it either returns a runner or disposes an exact, not-yet-installed instance.
        return await loading.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ReleasePendingOpenAfterAsync(string name, Task<ConversationRunner> loading)
    {
        try
        {
            await loading.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so this fire-and-forget task never faults.
            // Requesters still see the exception through their own await.
            _logger.LogWarning("A conversation opening for '{Name}' failed before it could be resolved: {Message}", name, ex.Message);
        }
        finally
        {
            lock (_gate)
            {
                // The entry is removed only if it is still this load's task, so a newer load
                // registered after this one failed is left in place.
                if (_opening.TryGetValue(name, out var pending) && ReferenceEquals(pending, loading))
                {
                    _opening.Remove(name);
                }
            }
        }
    }

    private async Task<ConversationRunner> OpenRunnerCoreAsync(string name, CancellationToken cancellationToken)
    {
        // Activations are deferred before any await, so no automation tick can fire a saved goal
        // while this open is in progress.
        var closedDeferrals = DeferClosedSavedGoalActivations();
        // These are captured before the runner exists because restoring can change
        // CurrentConversation. The catch block needs the values from before the open to put them
        // back.
        var priorCurrentConversation = CurrentConversation.Current;
        var priorExplicitStart = CurrentConversation.ExplicitlyStarted;
        ContinualObjectiveSaveScope? recoveryScope = null;
        var runner = new ConversationRunner(
            Options, Paths, Preferences.Current, Client,
            binding: FileModelBindingStore.Current,
            embeddings: Provider.ForEmbeddingTask(),
            diagnostics: null,
            verifyBinding: BindingStore.Validate,
            provider: Provider,
            multipleAgents: UseMultipleAgents,
            continuedBy: name,
            currentConversation: CurrentConversation,
            prepareGoalRecovery: snapshot =>
            {
                // This records the scope the restore actually planned, so the catch below rolls
                // back exactly that partition and conversation id.
                recoveryScope = PlanGoalRecovery(snapshot);
                return recoveryScope;
            },
            admitRunWork: options => _runAdmission.AdmitWork(options));
        try
        {
            // SupportsMirroredTimelines envelopes the load's marker with an element label and a speaking note that
            // a recorded tool-using save does not carry. Unlike RecordConversation, the runner defaults to the
            // surface-appropriate envelope when the caller does not choose one, so restore adopts the save's own.
            runner.RestoreConversation(name, await Saves.LoadAsync(name, cancellationToken), MileVanSuppliedContextEnvelopes.ForSurface(Options.Llm.Provider.SuppliedContextEnvelope));
            await PruneOldAttachmentsAsync(cancellationToken);
            await AttachPersonalMemoryAsync(runner, cancellationToken);

            lock (_gate)
            {
                if (_runners.TryGetValue(name, out var raced))
                {
                    // Only a racing adopter has committed to this instance. A cancelled launcher's inner task
                    // remains private until it reaches this point, so its abandoned load cannot remove a row that
                    // the retained future or another requester adopted.
                    _opening.Remove(name);
                    runner.PersistenceSubscription.Dispose();
                    // Never propagate the requester's own cancellation into a runner adopted by a later awaiter.
                    // Cancellation here intentionally retires only this disposable speculative instance.
                    runner.Dispose(System.Threading.CancellationToken.None);
                    return raced;
                }
            }

            // The policy audit starts before the runner is published in _runners, so no caller
            // obtains a runner whose audit has not begun.
            runner.StartPolicyAudit(cancellationToken);

            lock (_gate)
            {
                _runners[name] = runner;
                _opening.Remove(name);
                // Publishing the runner clears this name's interrupted-save and link entries,
                // since the name now has a live runner.
                _interruptedSaves.Remove(name);
                _link.Remove(name);
            }
            RecordRuntimeEvent($"conversation opened: {DisplayName(name)}");
            return runner;
        }
        catch
        {
            // Restoring may already have replaced the private attempt's partition and pointed the shared goal
            // runtime's conversation selection at it. Return that compound identity to its pre-open value before a
            // disposable failed/cancelled instance is retired or a shared load is released.
            recoveryScope?.RestorePartition();
            if (!string.IsNullOrWhiteSpace(recoveryScope?.PlannedConversationId))
            {
                // The prior conversation is restored only when the failed open had planned that
                // same id; otherwise the planned selection is released.
                if (!string.IsNullOrWhiteSpace(priorCurrentConversation)
                    && string.Equals(recoveryScope.PlannedConversationId, priorCurrentConversation, StringComparison.Ordinal))
                {
                    CurrentConversation.RestoreCurrent(priorCurrentConversation, priorExplicitStart);
                }
                else
                {
                    CurrentConversation.Release();
                }
            }
            try
            {
                await runner.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Preserve the original load failure; the runner's Dispose path is already the cleanup boundary.
            }
            throw;
        }
        finally
        {
            // This runs on success, failure and cancellation, so activations deferred at the start
            // are always either written back or kept intercepted.
            ApplyClosedSavedGoalDeferral(closedDeferrals);
        }
    }

    /// <summary>
    /// Builds the disposable runner an automation check uses to answer or skip a conversation that is still open.
    /// Conversation state is delivered through <see cref="ConversationRunner.RestoreConversation"/> rather than the
    /// shared <see cref="CurrentConversation"/> — the same instance the composer's runner holds — so the check
    /// never moves the app off the conversation the user is viewing.
    /// </summary>
    private ConversationRunner CreateFiringRunner(string name)
        => new(
            Options, Paths, Preferences.Current, Client,
            binding: FileModelBindingStore.Current,
            embeddings: Provider.ForEmbeddingTask(),
            diagnostics: null,
            verifyBinding: BindingStore.Validate,
            provider: Provider,
            multipleAgents: false,
            continuedBy: name,
            admitRunWork: options => _runAdmission.AdmitWork(options));

    /// <summary>
    /// A goal saved for a still-open, unclaimed conversation is immediately claimable, so a tick armed by the
    /// earlier save could dispatch against a stale snapshot once that conversation finishes. The pass defers that
    /// wake for the instant it opens a conversation — including one opened only to fire a cross-check — so no tick
    /// can race the open, and re-saves the goal afterwards the same way supervision preserves its record's
    /// recorded start. Marks are keyed by conversation name: an in-memory run appends a marker the instant it
    /// begins, before its save has a persisted identity.
    /// </summary>
    private IReadOnlyList<(string Name, ContinualObjectiveSnapshot? Goal)> DeferClosedSavedGoalActivations()
    {
        var changes = new List<(string Name, ContinualObjectiveSnapshot? Goal)>();
        lock (_gate)
        {
            foreach (var save in _saves)
            {
                // Three kinds of saves are skipped: goals that are not Active, conversations that
                // already have a live runner, and names that already hold a handoff entry.
                if (save.Goal is not { Status: ContinualObjectiveStatus.Active } goal
                    || _runners.ContainsKey(save.Name)
                    || _handoffs.ContainsKey(save.Name))
                {
                    continue;
                }

                // SpecifyKind relabels UpdatedUtc as UTC without converting it. A value stored as
                // 09:00 with Unspecified kind becomes 09:00 UTC, not a shifted time.
                var closedUtc = new DateTimeOffset(DateTime.SpecifyKind(goal.UpdatedUtc, DateTimeKind.Utc));
                // Only a goal whose scheduled activation lies after closedUtc is queued to be
                // rewritten at the end of the open. For example, a goal scheduled for 12:00 and
                // closed at 11:00 is queued; one scheduled for 10:00 is not, and is left as it is.
                if (goal.NextActivationUtc is { } previous && previous > closedUtc)
                {
                    changes.Add((save.Name, goal));
                }
                else
                {
                    continue;
                }

                // The copy must carry every init-only property across. A property added to
                // ContinualObjectiveSnapshot but not listed here is reset in the deferred copy.
                var deferred = new ContinualObjectiveSnapshot(
                    goal.Id, goal.Title, goal.Objective, goal.CreatedUtc, closedUtc, goal.Status, goal.ArchivedUtc, goal.History,
                    goal.TotalInputTokens, goal.TotalCachedInputTokens, goal.TotalOutputTokens, goal.TotalTimeMilliseconds, goal.SincerityFailures,
                    goal.NextContinuationAddress, goal.ContinuationEnabled, null, goal.RecurrenceInterval,
                    goal.OccurrenceStartedUtc, goal.PartitionKey, goal.ConversationId)
                {
                    LastAutomationOutcome = goal.LastAutomationOutcome,
                    LastAutomationProposal = goal.LastAutomationProposal,
                    NextContinuationMode = goal.NextContinuationMode,
                    AuthoredContinuationContract = goal.AuthoredContinuationContract,
                    NextContinuationContractDeclared = goal.NextContinuationContractDeclared,
                    OccurrenceKind = goal.OccurrenceKind,
                    OccurrenceSlot = goal.OccurrenceSlot,
                    OccurrenceUtc = goal.OccurrenceUtc,
                    OccurrenceStartedOwnerProcess = goal.OccurrenceStartedOwnerProcess,
                    OccurrenceRunnerInstance = goal.OccurrenceRunnerInstance,
                    LastDiagnostic = goal.LastDiagnostic,
                    CheckFinding = goal.CheckFinding,
                    CheckpointUtc = goal.CheckpointUtc,
                    ContinuationContract = goal.ContinuationContract,
                    NextContinuationHint = goal.NextContinuationHint,
                    RepairBlocker = goal.RepairBlocker,
                    Notify = goal.Notify,
                    CheckerBacked = goal.CheckerBacked,
                    AwaitingCompletedTurn = goal.AwaitingCompletedTurn,
                    CheckProtocol = goal.CheckProtocol,
                    LastCheckPassed = goal.LastCheckPassed,
                    Resolution = goal.Resolution,
                    Workflow = goal.Workflow,
                    TickSource = goal.TickSource,
                    Claim = goal.Claim,
                    HarnessStateUtc = goal.HarnessStateUtc,
                    PriorPartitionKey = goal.PriorPartitionKey,
                    PriorConversationId = goal.PriorConversationId,
                    CurrentChildPartitionKey = goal.CurrentChildPartitionKey,
                    CurrentChildConversationId = goal.CurrentChildConversationId,
                };
                // The in-memory save and the handoff map receive the same deferred instance. The
                // handoff entry is what stops later passes from deferring this name again.
                save.Goal = deferred;
                _handoffs[save.Name] = deferred;
            }
        }
        return changes;
    }

    private void ApplyClosedSavedGoalDeferral(IReadOnlyList<(string Name, ContinualObjectiveSnapshot? Goal)> changes)
    {
        if (changes.Count == 0)
        {
            return;
        }

        var wrote = false;
        foreach (var change in changes)
        {
            var arm = false;
            try
            {
                // Each change carries the goal as it was before deferral, so this write puts its
                // original schedule back on disk.
                Saves.SetGoal(change.Name, change.Goal);
                wrote = true;
            }
            catch
            {
                arm = true;
            }
            finally
            {
                lock (_gate)
                {
                    // Keep interception alive whenever either goal state failed to become durable: RCA would
                    // otherwise see a future/no-wake value while the still-open save only retained the mark.
                    if (arm)
                    {
                        // A failed write keeps the handoff entry, holding the original goal, so
                        // the save stays intercepted.
                        _handoffs[change.Name] = change.Goal;
                    }
                    else
                    {
                        _handoffs.Remove(change.Name);
                    }
                }
            }
        }
        // Changed is raised once, and only when at least one write reached the store.
        if (wrote)
        {
            Changed?.Invoke();
        }
    }

    private async Task AttachPersonalMemoryAsync(ConversationRunner runner, CancellationToken cancellationToken)
    {
        try
        {
            AddDisposable(McpHost);
            McpHost.Reload();
            try
            {
                await McpHost.StartInBackgroundAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An MCP startup failure is recorded but does not stop the bridge from being set
                // up.
                RecordRuntimeEvent($"personal-memory MCP startup failed: {ex.Message}");
            }

            var bridge = new PersonalMemoryBridge(Paths, Preferences.Current);
            await bridge.InitializeAsync(McpHost, cancellationToken);
            // The new bridge reaches the runner before the previous bridge is removed, and is
            // published only after that removal succeeds. Any failure leaves the previous bridge
            // in place.
            bridge.PropagateToConversation(runner);
            if (PersonalMemory is not null)
            {
                await PersonalMemory.RemoveAsync(cancellationToken);
            }
            PersonalMemory = bridge;
        }
        catch (Exception ex)
        {
            RecordRuntimeEvent($"personal-memory startup failed: {ex.Message}");
        }
    }

    public Task ProcessSelfImprovementRequestsAsync(CancellationToken cancellationToken)
    {
        var worker = SelfImprovement;
        if (worker is null)
        {
            return Task.CompletedTask;
        }

        // Pending requests and repair activation run concurrently. The whole call does nothing
        // when there is no worker.
        return Task.WhenAll(worker.ProcessPendingRequestsAsync(cancellationToken), ActivateRepairedGoalsAsync(cancellationToken));
    }

    /// <summary>
    /// Reconciles goal repairs recorded in the backlog and, when one has been verified and nothing else is running,
    /// merges it and hands the app over to a relaunch that installs it.
    /// </summary>
    private async Task ActivateRepairedGoalsCoreAsync()
    {
        try
        {
            try
            {
                var reporter = SelfImprovementReporter;
                if (reporter is not null && AutomaticGoalRepairEnabled())
                {
                    var observer = new GoalSelfImprovementCoordinator(
                        reporter,
                        Goals,
                        new RelaunchInstalledFixVerifier(Paths),
                        null,
                        () => Preferences.Current.SelfImprovementPaused,
                        null,
                        null);
                    foreach (var contact in await GoalMailbox.ListAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        var blocked = await Goals.GetAsync(contact.GoalId, CancellationToken.None).ConfigureAwait(false);
                        // Only contacts whose goal still exists and still carries a RepairBlocker
                        // are observed.
                        if (blocked is null || CodingGoalPayload.Read(blocked).RepairBlocker is null)
                        {
                            continue;
                        }

                        await observer.ObserveAsync(blocked, CancellationToken.None).ConfigureAwait(false);
                    }
                }

                var backlog = await SelfImprovementBacklog.ListAsync(CancellationToken.None).ConfigureAwait(false);
                var status = SelfImprovementRebuild?.ReadStatus();
                lock (_gate)
                {
                    // Only one backlog item is kept per goal: the one with the latest LastSeenUtc.
                    // For example, two items for one goal seen at 10:00 and 10:05 leave only the
                    // 10:05 item.
                    _goalRepairs = backlog
                        .Where(i => i.GoalRepair is not null)
                        .GroupBy(i => i.GoalRepair!.GoalId)
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(i => i.LastSeenUtc).First());
                    _goalRepairActivationStatus = status;
                }
                Changed?.Invoke();

                // Past this point the pass may merge and relaunch. It stops here unless automatic
                // repair is on and a worker exists that is not running; a null SelfImprovement
                // also stops it.
                if (!AutomaticGoalRepairEnabled() || SelfImprovement is not { IsRunning: false })
                {
                    return;
                }

                var rebuild = SelfImprovementRebuild;
                // IsIdle is compared against true, so a null gate counts as busy.
                if (rebuild is null || SelfImprovementGate?.IsIdle(out _) != true)
                {
                    return;
                }

                if (rebuild.ReadStatus() is { InProgress: true })
                {
                    return;
                }

                var goals = new FileCodingGoalStore(Paths, timeProvider: null, logger: null);
                var activationFeedback = new GoalRepairActivationFeedback(
                    Paths,
                    SelfImprovementBacklog,
                    goals,
                    SelfImprovementOptions,
                    () => Preferences.Current.SelfImprovementPaused,
                    null);
                // The requeue runs before candidates are listed, so the list below reflects
                // whatever it changed in the backlog.
                await activationFeedback.RequeueAsync(null, CancellationToken.None).ConfigureAwait(false);
                // Only Verified or Installed items are candidates; items at earlier stages are
                // never merged or continued here.
                var candidates = (await SelfImprovementBacklog.ListAsync(CancellationToken.None).ConfigureAwait(false))
                    .Where(i => i.GoalRepair is not null
                        && (i.Stage == SelfImprovementStage.Verified || i.Stage == SelfImprovementStage.Installed))
                    .ToArray();
                if (candidates.Length == 0)
                {
                    return;
                }

                var eligible = new HashSet<string>(StringComparer.Ordinal);
                var coordinator = new GoalSelfImprovementCoordinator(
                    SelfImprovementReporter,
                    goals,
                    new RelaunchInstalledFixVerifier(Paths),
                    null,
                    () => Preferences.Current.SelfImprovementPaused,
                    null,
                    null);
                foreach (var item in candidates)
                {
                    var goalId = item.GoalRepair!.GoalId;
                    // Supervision can refuse a repair for a given goal. A refused goal is skipped,
                    // not treated as failed.
                    if (!await Supervision.AllowsRepairAsync(goalId, CancellationToken.None).ConfigureAwait(false))
                    {
                        continue;
                    }

                    // When ContinueInstalledAsync continues an Installed repair, the whole pass
                    // ends; nothing is merged or relaunched in the same pass.
                    if (item.Stage == SelfImprovementStage.Installed
                        && await coordinator.ContinueInstalledAsync(goalId, OpenRunnerAsync, CancellationToken.None).ConfigureAwait(false))
                    {
                        return;
                    }

                    var goal = await goals.GetAsync(goalId, CancellationToken.None).ConfigureAwait(false);
                    // A goal is eligible only if the repair can resume it now and it is still the
                    // latest goal for its conversation. A goal superseded by a newer one in the
                    // same conversation is therefore skipped. eligible holds backlog item ids, not
                    // goal ids.
                    if (goal is not null
                        && item.GoalRepair.CanResume(goal, DateTimeOffset.UtcNow)
                        && (await goals.GetLatestForConversationAsync(goal.PartitionKey, goal.ConversationId, CancellationToken.None).ConfigureAwait(false))?.Id == goal.Id)
                    {
                        eligible.Add(item.Id);
                    }
                }

                if (eligible.Count == 0)
                {
                    return;
                }

                lock (_gate)
                {
                    _activatingGoalRepairs = candidates
                        .Where(i => eligible.Contains(i.Id))
                        .Select(i => i.GoalRepair!.GoalId)
                        .ToHashSet();
                }

                var plan = rebuild.Plan(OperatingSystem.IsWindows());
                // When the plan is not possible, its message is shown through GoalRepairActivity
                // and the pass ends without merging.
                if (!plan.Possible)
                {
                    GoalRepairActivity = plan.Message;
                    Changed?.Invoke();
                    return;
                }

                // This is the same guard as above, checked again because state can change across
                // the awaits in between. Merging goes ahead only while the worker is not running
                // and the gate reports idle.
                if (!AutomaticGoalRepairEnabled() || (SelfImprovement?.IsRunning ?? false) || SelfImprovementGate?.IsIdle(out _) != true)
                {
                    return;
                }

                GoalRepairActivity = "Installing a verified harness repair; saved goals and completed actions are retained.";
                Changed?.Invoke();
                var outcomes = await rebuild.MergeVerifiedAsync(plan.RepositoryRoot, CancellationToken.None, eligible).ConfigureAwait(false);
                // If nothing merged, the first outcome's message is shown (or a fixed fallback
                // when there are no outcomes) and no relaunch is attempted.
                if (!outcomes.Any(o => o.Merged))
                {
                    GoalRepairActivity = outcomes.FirstOrDefault()?.Message ?? "The verified repair could not be merged yet.";
                    Changed?.Invoke();
                    return;
                }

                // TryQuiesce returns null while other admitted work is in progress. The merged
                // repair stays in place for a later pass. The handle it returns keeps admission
                // closed until it is disposed in the finally below, which happens on every path.
                var quiesced = _runAdmission.TryQuiesce();
                if (quiesced is null)
                {
                    return;
                }

                Process? helper = null;
                string? attemptId = null;
                var launchInvoked = false;
                try
                {
                    // This is checked again after quiescing because the awaits since the last
                    // check let a run or self-improvement work start. If any has started, the pass
                    // stops before the relaunch script is written.
                    if (!AutomaticGoalRepairEnabled() || (SelfImprovement?.IsRunning ?? false) || SelfImprovementGate?.IsIdle(out _) != true)
                    {
                        return;
                    }

                    var script = rebuild.WriteRelaunchScript(
                        plan,
                        Environment.ProcessId,
                        outcomes.Where(o => o.Merged).Select(o => o.Item.Title).ToArray(),
                        180);
                    attemptId = rebuild.ReadStatus()?.AttemptId;
                    // The supervisor must accept the relaunch exit before the helper starts. If it
                    // refuses, nothing is launched, and the finally aborts the prepared attempt
                    // because launchInvoked is still false.
                    if (!await SupervisorRuntime.ExitAsync(SupervisorExit.Relaunch, CancellationToken.None).ConfigureAwait(false))
                    {
                        return;
                    }

                    await DesktopPlatform.InvokeAsync(() =>
                    {
                        // launchInvoked is set before StartRelaunchHelper, so the finally can tell
                        // "never reached the launch" apart from "launch attempted".
                        launchInvoked = true;
                        helper = StartRelaunchHelper(script);
                    }).ConfigureAwait(false);
                }
                finally
                {
                    try
                    {
                        if (helper is not null)
                        {
                            // This waits for the helper to exit so its code can be reported. The
                            // pass does not finish while the helper is running.
                            await helper.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                            GoalRepairActivity = helper.ExitCode == 125
                                ? "Harness repair retained. Restart was postponed because the app did not close."
                                : $"Harness repair helper exited ({helper.ExitCode}); see the rebuild result before continuation.";
                            Changed?.Invoke();
                        }
                    }
                    finally
                    {
                        // ExitCode is read here, before the Dispose on the next line, because a
                        // disposed Process no longer exposes its exit code. Exit code 125 is the
                        // only value this method treats as a postponed restart.
                        var postponed = (helper?.HasExited ?? false) && helper.ExitCode == 125;
                        helper?.Dispose();
                        quiesced.Dispose();
                        // This branch runs only when the relaunch was prepared but never handed to
                        // the UI thread. It aborts the prepared rebuild attempt and resets the
                        // supervisor exit to None, so the app is not left marked for a relaunch
                        // that will not happen. Once launchInvoked is true this branch is skipped,
                        // even if StartRelaunchHelper threw.
                        if (helper is null && !launchInvoked && attemptId is not null)
                        {
                            await rebuild.AbortPreparedAsync(attemptId, CancellationToken.None).ConfigureAwait(false);
                            await SupervisorRuntime.ExitAsync(SupervisorExit.None, CancellationToken.None).ConfigureAwait(false);
                        }
                        else if (postponed && !_disposing)
                        {
                            // A postponed restart clears the relaunch exit again, unless disposal
                            // has already begun.
                            await SupervisorRuntime.ExitAsync(SupervisorExit.None, CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported with its message and leaves the repair in the backlog.
                // The outer finally still releases the flag and the activating set.
                GoalRepairActivity = "Harness repair is retained, but activation needs attention: " + ex.Message;
                Changed?.Invoke();
            }
        }
        finally
        {
            // _activatingGoalRepairs is cleared whether or not the install went ahead, so no goal
            // stays marked as activating after the pass.
            lock (_gate)
            {
                _activatingGoalRepairs.Clear();
            }
            // _applyingGoalRepair is reset to 0 on every exit path, including each early return
            // and any exception, so the next pass is not blocked.
            Interlocked.Exchange(ref _applyingGoalRepair, 0);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Applies the runtime boundary that binds the active AppState runner and the supervision coordinator.
    /// </summary>
    public void ApplySelfImprovementRuntimePreferences()
    {
        // A reload action is installed only in "persistent" backend mode when the current
        // preferences require a restart; otherwise it is cleared with null. Without a
        // HostShutdown, the action completes immediately.
        SupervisorRuntime.SetReloadAction(Preferences.Current.BackendOperationMode == "persistent" && MileVanSelfImprovementTarget.RestartRequired(Preferences.Current)
            ? () => HostShutdown?.ReloadBackendOnly(CancellationToken.None) ?? Task.CompletedTask
            : null);
        // Pausing cancels the current turn of every open runner; unpausing cancels nothing.
        if (!Preferences.Current.SelfImprovementPaused || _runners.IsEmpty)
        {
            return;
        }

        foreach (var runner in _runners.Values)
        {
            runner.CancelCurrentTurn();
        }
    }

    public void RuntimePreferencesChanged()
    {
        // Calls are ignored before InitializeAsync and once disposal has begun.
        if (_disposing || !_appReady)
        {
            return;
        }

        ApplySelfImprovementRuntimePreferences();
        // Processing runs detached so the caller returns immediately. It uses
        // CancellationToken.None, so disposal does not cancel it.
        _ = Task.Run(() => ProcessSelfImprovementRequestsAsync(CancellationToken.None));
    }

    /// <summary>
    /// A conversation name paired with its saved objective, or null for a bare model run. The caller resolves
    /// every name before creating or mutating runner state, so an unknown name is never persisted by restore.
    /// Throws when no such saved conversation exists.
    /// </summary>
    public ConversationSave RequireSave(string name)
    {
        // This throws for blank names and for names TryResolveSave rejects. A listed-only match
        // resolves but returns null.
        if (string.IsNullOrWhiteSpace(name) || !TryResolveSave(name, out var save))
        {
            throw new ArgumentException($"No saved conversation named '{name}'.", nameof(name));
        }

        return save!;
    }

    /// <summary>
    /// Compacts a conversation's transcript to save space (ALC-702): tool results are replaced by a
    /// truncated head, and with the archive overload the originals are first written to a sidecar archive file beside
    /// the conversation — the only new file, recoverable from that conversation's Details. A conversation that is
    /// currently running is compacted in place so the pending first message is not discarded;
    /// otherwise it is reloaded into a runner, on a disposable branch bound to the conversation's own key so it
    /// intakes its journal exactly as a normal load does without disturbing the active app runner. The place is not
    /// renamed, so its place token is preserved; the updated transcript is written back as the slot's primary
    /// save. Returns its name at the end of the transcript afterwards.
    /// </summary>
    public async Task<string?> CompactConversationAsync(string topName, bool fullCompaction, bool includeImages, CancellationToken cancellationToken)
    {
        // Unknown names throw before any runner state is read or changed.
        _ = RequireSave(topName);
        ConversationSave? save;
        ConversationRunner? running;
        lock (_gate)
        {
            _runners.TryGetValue(topName, out running);
        }
        if (running is not null)
        {
            // Compact the exact loaded instance: its ordered-save hook is the active-runner one, so the delayed
            // write cannot be cancelled by an unrelated load/save and cannot run against a replacement instance.
            // The record's place, token, incompleteness, name, and goal are unchanged; only the captured
            // transcript is advanced under the runner's own ordered-write boundary.
            var priorTranscript = running.Conversation.CaptureRestorablePrefix();
            // The entry count and current conversation are captured so the rollback can tell
            // whether it shortened the transcript and restore the selection if so.
            var priorEntryCount = running.Conversation.EntryCount;
            var priorConversationId = CurrentConversation.Current;
            var priorExplicitStart = CurrentConversation.ExplicitlyStarted;
            var compacted = running.CompactForSavingAsync(fullCompaction, includeImages, cancellationToken);
            // An idle runner gets up to one second for compaction to finish. A running one is not
            // waited for, so the check below fails unless compaction has already completed.
            if (!running.CurrentlyRunning)
            {
                // If the token is cancelled, the delay ends this wait without throwing, and the
                // unfinished compaction is reported below.
                await Task.WhenAny(compacted, Task.Delay(TimeSpan.FromSeconds(1), cancellationToken));
            }
            var end = compacted;
            var hasActivationDetail = running.LastActivationDetail is { };
            var priorOccurrenceDetail = hasActivationDetail
                ? running.LastActivationDetail
                : null;
            try
            {
                if (!end.IsCompletedSuccessfully)
                {
                    throw new InvalidOperationException(running.CurrentlyRunning
                        ? "The current agent turn did not finish after it was cancelled, so its transcript was left unchanged."
                        : "The conversation did not finish waiting for its background work, so its transcript was left unchanged.");
                }
                var savedEntryCount = running.Conversation.EntryCount;
                var saved = await running.WaitForCompletedPersistenceAsync(cancellationToken);
                // Compaction counts as durable only when the saved record is complete, something
                // was saved whenever the transcript had entries, and the restorable prefix still
                // has the saved entry count.
                if (saved is { Information.IsIncomplete: true }
                    || savedEntryCount > 0 && saved is null
                    || running.Conversation.CaptureRestorablePrefix().Count != savedEntryCount)
                {
                    throw new InvalidOperationException("The replacement transcript was not durably saved; the in-memory compaction was rolled back.");
                }
                return await end;
            }
            catch
            {
                // Any failure, including the checks above, restores the captured transcript and
                // activation detail before rethrowing.
                running.Conversation.ReplaceWith(priorTranscript);
                if (hasActivationDetail)
                {
                    running.LastActivationDetail = priorOccurrenceDetail;
                }
                else
                {
                    running.ClearLastActivationDetail();
                }
                // When the captured prefix is shorter than the transcript was, the rollback
                // dropped entries, so CurrentConversation is set back to its value from before
                // compaction.
                if (running.Conversation.EntryCount < priorEntryCount)
                {
                    CurrentConversation.RestoreCurrent(priorConversationId, priorExplicitStart);
                }
                throw;
            }

        }
        var any = TryResolveSave(topName, out save);
        // With no resolvable save or an empty transcript there is nothing to compact, so null is
        // returned without building a runner.
        if (!any || save is null || save.Transcript.Count == 0)
        {
            return null;
        }

        // This runner is disposed at the end of the method. It is never added to _runners and
        // receives no CurrentConversation.
        await using var runner = new ConversationRunner(
            Options, Paths, Preferences.Current, Client,
            binding: FileModelBindingStore.Current,
            embeddings: Provider.ForEmbeddingTask(),
            diagnostics: null,
            verifyBinding: BindingStore.Validate,
            provider: Provider,
            multipleAgents: false,
            continuedBy: topName,
            admitRunWork: options => _runAdmission.AdmitWork(options));
        runner.RestoreConversation(topName, save, MileVanSuppliedContextEnvelopes.ForSurface(SuppliedContextSurface.TimelineConversation));
        return await runner.CompactForSavingAsync(fullCompaction, includeImages, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns immediately, because _disposing is set before the first await.
        if (_disposing)
        {
            return;
        }

        _disposing = true;
        // Cancellation comes first so the goal ticker stops claiming work before it is awaited.
        _cancellation.Cancel();
        if (_goalTickerTask is not null)
        {
            try
            {
                await _goalTickerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning("The automation engine did not stop cleanly: {Message}", ex.Message);
            }
        }
        if (HostShutdown is not null)
        {
            // Host shutdown completes before any runner is torn down.
            await HostShutdown.WaitForCompletionAsync().ConfigureAwait(false);
        }
        // A goal runner firing the checker at this point would wait its full inference timeout (or, unbounded, forever)
        // before disposal can proceed: firings run on a detached token and the ticker stops claiming new ones, so
        // cancel each one's inference explicitly before it is awaited.
        foreach (ConversationRunner runner in _runners.Values)
        {
            runner.CancelInFlightGoalCheck();
        }
        // Surface disposal logs on the shutdown stopwatch while preserving the data-protection guarantee: save
        // state carries API keys and codecs, so logging the record itself stays value-free (a reference only).
        var swatch = global::System.Diagnostics.Stopwatch.StartNew();
        var disposeRunners = new List<Task>();
        // Names are sorted case-insensitively to give a stable log order. TryGetValue below skips
        // any name removed since the snapshot was taken.
        foreach (var name in _runners.Keys.ToArray()
                                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!_runners.TryGetValue(name, out var runner))
            {
                continue;
            }

            bool finished;
            try
            {
                // Defer the same way the dispose guard elsewhere does, so slow final-save work doesn't hang
                // shutdown. The per-post teardown already ran when each runner detached.
                _logger.LogInformation("BeginDispose conversation name={Name}", name);
                async Task disposeRunnerAsync()
                {
                    await runner.DisposeAsync();
                    swatch.Stop();
                    _logger.LogInformation("EndDispose conversation name={Name} elapsedMs={ElapsedMilliseconds}", name, swatch.ElapsedMilliseconds);
                }
                var disposeTask = disposeRunnerAsync();
                disposeRunners.Add(disposeTask);
                // Each runner gets 30 seconds before the loop logs it as unconfirmed and moves to
                // the next one. The WhenAll below still awaits every disposal that was started.
                finished = await Task.WhenAny(disposeTask, Task.Delay(TimeSpan.FromSeconds(30), CancellationToken.None)) == disposeTask;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("The conversation '{Name}' did not shut down cleanly: {Message}", name, ex.Message);
                continue;
            }

            if (!finished)
            {
                _logger.LogWarning("The conversation '{Name}' did not finish shutting down, so the application is closing without confirming that its save was written to disk.", name);
            }
        }
        if (disposeRunners.Count > 0)
        {
            await Task.WhenAll(disposeRunners).ConfigureAwait(false);
        }
        lock (_gate)
        {
            _runners.Clear();
        }

        if (_disposables.Count > 0)
        {
            // The list is copied and cleared before disposing, so a Dispose that registers another
            // disposable does not change the array being iterated.
            IDisposable[] disposables = _disposables.ToArray();
            _disposables.Clear();
            foreach (IDisposable disposable in disposables)
            {
                disposable.Dispose();
            }
        }

        if (ContinualLanguage is not null)
        {
            ContinualLanguage.Dispose();
            // The reference is cleared after disposal; the _disposing guard keeps DisposeAsync
            // from disposing it a second time.
            ContinualLanguage = null!;
        }
        _claimLease.Dispose();
        _cancellation.Dispose();
    }

    private async Task<BinaryAttachmentFileStore?> OpenAttachmentStoreAsync(CancellationToken cancellationToken)
        => await BinaryAttachmentFileStore.OpenAsync(Paths.AttachmentRoot, cancellationToken);

    /// <summary>
    /// The canonical display name for a save reference: the place's first segment when it is a pathed name
    /// (so a child `conv-…` id resolves to `test`), unchanged for bare names, null for null or whitespace.
    /// Consumers — sidebar titles, delete UI, intake logging — share this so a child id renders consistently.
    /// </summary>
    public static string? DisplayName(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : ConversationReference.FromPersisted(name).Name;

    public async Task ReloadContinualPolicyAsync(CancellationToken cancellationToken)
    {
        var store = await OpenAttachmentStoreAsync(cancellationToken);
        var options = ContinualLanguage.Options;
        var hybridEmbeddingPath = ContinualLanguageHybridDefaults.ResolveComponentPath(options.HybridEmbeddingPath, options.PartitionKey);
        // Hybrid embedding counts as configured only when VectorEvidence is exactly "hybrid"
        // (compared ordinally) and the resolved model file exists on disk.
        var hybridEmbeddingConfigured = string.Equals(options.VectorEvidence, "hybrid", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(hybridEmbeddingPath) && File.Exists(hybridEmbeddingPath);
        ContinualLanguage.ApplyOptions(options with
        {
            Vector = hybridEmbeddingConfigured
                ? true
                : PersistedContinualPolicy.ReadVector(Paths.WorkspaceRoot, ContinualLanguage.Binding) ?? true,
            HybridEmbeddingConfigured = hybridEmbeddingConfigured,
            AttachmentStore = store,
            CanonicalizeAttachment = (reference, uri, content, mediaType, _) =>
            {
                // Content that cannot be canonicalised throws instead of being stored in a form
                // that is not deterministic.
                if (!ImageCanonicalization.TryCanonicalize(content, mediaType, out var canonical))
                {
                    throw new InvalidOperationException($"Could not deterministically canonicalise image attachment {reference.AttachmentReference}.");
                }
                return Task.FromResult(canonical);
            },
        });
    }

    public RunnerPromptOptions? PromptOptions { get; set; }

    private void RecordRuntimeEvent(string message)
        => _runtimeEvents?.RecordRuntimeEvent(message);

    private async Task PruneOldAttachmentsAsync(CancellationToken cancellationToken)
    {
        await using var store = await OpenAttachmentStoreAsync(cancellationToken);
        // Nothing is pruned when no attachment store can be opened.
        if (store is null)
        {
            return;
        }

        // The cutoff is now minus the retention window. For example, a 30-day window evaluated on
        // day 100 gives a cutoff of day 70.
        var cutoff = DateTimeOffset.UtcNow - ContinualLanguageAttachmentRetention.AttachmentRetentionWindow;
        // Protected references are gathered before either prune, so attachments that are still
        // referenced survive the store prune.
        var protectedReferences = await ProtectedAttachmentReferencesAsync(cutoff, cancellationToken);
        await ContinualLanguageAttachmentRetention.PruneUnprotectedAsync(Paths.ConversationAttachmentRoot, cancellationToken);
        await ContinualLanguageAttachmentRetention.PruneStoreAsync(store, cutoff, protectedReferences, cancellationToken);
    }
}

using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Projects;
using MileVan.App.Platforms.macOS.Services;
using MileVan.App.Services;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Scheduling;
using SydeTor.Coding.SelfImprovement;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.RemoteControl;
using SydeTor.RemoteControl.Agent;
using SydeTor.Secrets;
using Foundation;

namespace MileVan.App;

/// <summary>Host services: web assets, settings, local tools, models, and automation.</summary>
public static class DesktopHost
{
    internal const string MacKeychainServiceName = "com.brinonia.milevan.secret-protector";
    static IServiceProvider? _services;
    // Trace lines emitted before the data directory is resolved (the provider boot).
    static readonly ConcurrentQueue<string> _pendingLog = new();
    static string? _logPath;

    /// <summary>Where the log file lives; known once the services are composed.</summary>
    public static string? LogPath => _logPath;

    /// <summary>
    /// The profile's private web view data folder, or <c>null</c> to keep
    /// the process-wide default; set when
    /// <see cref="DesktopHostOptions.UseProfileWebViewData"/> is on.
    /// </summary>
    public static string? WebViewUserDataFolder { get; private set; }

    /// <summary>
    /// The host's notification that a window just opened.
    /// Set in the composition root like <see cref="WebViewUserDataFolder"/>.
    /// </summary>
    public static Action<object>? WindowCreated { get; private set; }

    /// <summary>
    /// The product name for titles and notifications, set from
    /// <see cref="DesktopHostOptions.ApplicationTitle"/> before any window opens;
    /// user-facing only, never a data or protocol boundary.
    /// </summary>
    public static string ApplicationTitle { get; private set; } = "Lanverel Code";

    /// <summary>The native main-window title: the application title, followed by the
    /// installed version for the code product.</summary>
    public static string MainWindowTitle { get; private set; } = "Lanverel Code";

    /// <summary>Whether community invitations and campaigns are offered in this
    /// product. Set from <see cref="DesktopHostOptions.EnableCommunityInvitations"/>,
    /// enabled by default.</summary>
    public static bool CommunityInvitationsEnabled { get; private set; } = true;

    /// <summary>
    /// Returns null until CreateNativeServices has run; the ! only silences the compiler warning.
    /// </summary>
    public static IServiceProvider GetServiceProvider() => _services!;

    sealed class NativeServicesBuilder
    {
        public IServiceCollection Services { get; } = new ServiceCollection();
        public ILoggingBuilder Logging { get; }

        public NativeServicesBuilder()
        {
            // AddLogging runs its callback immediately, so the captured builder is set before
            // Logging is read, and it writes into this same Services collection.
            ILoggingBuilder? logging = null;
            Services.AddLogging(builder => logging = builder);
            Logging = logging!;
        }
    }

    /// <summary>Compose the native services shared by the macOS loader and verification paths.</summary>
    public static ServiceProvider CreateNativeServices(DesktopHostOptions? options = null)
    {
        var builder = new NativeServicesBuilder();

        ApplicationTitle = options?.ApplicationTitle ?? "Lanverel Code";
        // With no options the product defaults to Code, so the version is appended, for example
        // "Lanverel Code v1.2.3"; any other product gets the bare title.
        MainWindowTitle = (options?.NativeRebuild ?? MileVan.Hosting.Improvement
            .NativeRebuildProduct.Code) == MileVan.Hosting.Improvement.NativeRebuildProduct.Code
            ? $"{ApplicationTitle} v{MileVanUpdates.GetInstalledVersion()}"
            : ApplicationTitle;
        WindowCreated = options?.WindowCreated;
        CommunityInvitationsEnabled = options?.EnableCommunityInvitations ?? true;

        var paths = options?.DataPaths ?? new MileVanDataPaths();

        // Comparing with true treats null options and an unset flag alike, leaving the
        // process-wide default.
        WebViewUserDataFolder = options?.UseProfileWebViewData == true
            ? System.IO.Path.Combine(paths.RootDirectory, "WebView2")
            : null;

        // Registered only when supplied; otherwise no such singleton exists in the container.
        if (options?.VaultHelperPeerPolicy is { } isTrustedHelper)
            builder.Services.AddSingleton(isTrustedHelper);

        // The log lives in the data directory's logs folder.
        _logPath = System.IO.Path.Combine(paths.LogsDirectory, "milevan-app.log");

        // CDP is Chromium's DevTools debugging protocol (Chrome DevTools Protocol); lets
        // an AI agent attach to the running web UI via a standard browser-automation
        // library. Set before the web view is created. Appended to any existing
        // browser arguments unless a debugging port is already set there.
        var cdpPort = System.Environment.GetEnvironmentVariable("MILEVAN_CDP_PORT");
        // A missing, non-numeric, zero or negative value leaves the browser arguments untouched.
        if (int.TryParse(cdpPort, out var port) && port > 0)
        {
            var existing = System.Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            // A debugging port already present in the existing arguments wins. For example, port
            // 9222 with existing "--foo" gives "--foo --remote-debugging-port=9222
            // --remote-allow-origins=*".
            if (string.IsNullOrWhiteSpace(existing)
                || !existing.Contains("--remote-debugging-port", StringComparison.OrdinalIgnoreCase))
            {
                System.Environment.SetEnvironmentVariable(
                    "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                    (string.IsNullOrWhiteSpace(existing) ? "" : existing + " ")
                    + $"--remote-debugging-port={port} --remote-allow-origins=*");
            }
        }

        // The file provider is the only sink. Categories starting with SydeTor log at
        // Information and above, MileVan at Debug and above, Microsoft at Warning and above.
        builder.Logging.ClearProviders();
        builder.Logging.AddFilter("SydeTor", LogLevel.Information);
        builder.Logging.AddFilter("MileVan", LogLevel.Debug);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddProvider(new FileLoggerProvider(_logPath));

        builder.Services.AddBlazorWebView();

        builder.Services.AddSingleton<IDesktopUiDispatcher, MacDesktopUiDispatcher>();
        builder.Services.AddSingleton<IDesktopAuthorizationTestHost, MacAuthorizationTestHost>();
        builder.Services.AddSingleton<IDesktopAuthorizationTest, DesktopAuthorizationTest>();
        // Dictation is started through the system dictation launcher.
        builder.Services.AddSingleton<SydeTor.Chat.IDictationLauncher, SydeTor.Chat.SystemDictationLauncher>();
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton<AppPreferencesStore>();
        builder.Services.AddSingleton<StarInvitationStore>();
        builder.Services.AddSingleton<WorkspaceSessionCatalog>();
        builder.Services.AddSingleton<UserSettingsFile>();
        // Local runtime model discovery/pull/delete against Ollama and OpenAI-
        // compatible servers (LM Studio), wired to the configured model sources.
        builder.Services.AddHttpClient();
        OllamaSetupClient.ConfigureHttpClient(builder.Services);
        builder.Services.AddSingleton<OllamaSetupClient>();
        builder.Services.AddSingleton<OpenModelDiscovery>();
        builder.Services.AddSingleton<ModelSourcesStore>();
        builder.Services.AddSingleton<OllamaDownloadCoordinator>();
        // IdeIntegration is registered further down; that works because both factories run on
        // first resolution, not at registration.
        builder.Services.AddSingleton(sp =>
        {
            var state = ActivatorUtilities.CreateInstance<AppState>(sp);
            if (options?.EnableEditorBridge ?? true)
                sp.GetRequiredService<Services.IdeIntegration>().AttachSessionOwner(state);
            return state;
        });
        builder.Services.AddSingleton<MileVan.Hosting.Improvement.NativeRebuildProduct>(
            options?.NativeRebuild ?? MileVan.Hosting.Improvement.NativeRebuildProduct.Code);
        if (options?.ScheduledRunHostFactory is { } scheduledHostFactory)
            builder.Services.AddSingleton<Func<IScheduledRunHost, MileVan.Hosting.Scheduling.IScheduledRunWorkspaces, IScheduledRunHost>>(
                sp => (normal, workspaces) => scheduledHostFactory(sp, normal, workspaces));
        builder.Services.AddSingleton(_ => new MileVanUpdates(options?.EnableUpdates ?? true));
        // The self-improvement options are built each time the delegate is invoked, not once at
        // registration.
        builder.Services.AddSingleton(_ => new UserBugIntake(
            new JsonFileSelfImprovementBacklog(paths.SelfImprovementDirectory),
            () => MileVan.Hosting.Improvement.MileVanSelfImprovement.BindOptions(
                MileVan.Hosting.MileVanHostComposer.BuildConfiguration(paths))));
        builder.Services.AddSingleton<RepositoryOpener>();
        // Installed-app library + real Preview (task output) for the "My apps" view.
        builder.Services.AddSingleton<CodingAppLibraryStore>();
        builder.Services.AddSingleton<FileAppProcedureStore>();
        builder.Services.AddSingleton<CodingAppRuntime>(sp =>
        {
            var library = sp.GetRequiredService<FileAppProcedureStore>();
            // The lease callback comes from the same store instance the runtime reads procedures
            // from.
            return new CodingAppRuntime(library, paths.RootDirectory, library.AcquireRunLease);
        });
        builder.Services.AddSingleton<MyAppsService>();
        builder.Services.AddSingleton<ITaskPreviewService>(sp => new TaskPreviewService(
            sp.GetRequiredService<CodingAppRuntime>(),
            sp.GetRequiredService<WorkspaceSessionCatalog>(),
            paths,
            () => sp.GetRequiredService<UserSettingsFile>().ReadCodingSection<SydeTor.Coding.Computer.CodingComputerOptions>("Computer").Enabled));
        // The control and agent views resolve to the one TaskPreviewService singleton. The cast
        // throws on first resolution if the registered service does not implement the interface.
        builder.Services.AddSingleton<ITaskPreviewControl>(
            sp => (ITaskPreviewControl)sp.GetRequiredService<ITaskPreviewService>());
        builder.Services.AddSingleton(
            sp => (SydeTor.Coding.Projects.ITaskPreviewAgent)sp.GetRequiredService<ITaskPreviewService>());
        builder.Services.AddSingleton<Services.IdeIntegration>();
        builder.Services.AddSingleton<IOsKeyStore>(sp => new MacKeychainKeyStore(
            sp.GetRequiredService<ILogger<MacKeychainKeyStore>>(),
            options?.KeychainServiceName ?? MacKeychainServiceName));
        builder.Services.AddSingleton<SydeTor.Coding.Computer.IMacDesktopDriver, MacDesktopDriver>();
        builder.Services.AddSingleton<IFolderPickerService, MacFolderPickerService>();
        // Runs after every default registration; for single-service resolution the last
        // registration wins, so callers can replace defaults here.
        options?.ConfigureServices?.Invoke(builder.Services, paths);

        var services = builder.Services.BuildServiceProvider();
        // Must be set before flushing, since queued lines and later log calls may reach code that
        // reads the provider.
        _services = services;
        FlushPendingLog();
        if (options?.EnableEditorBridge ?? true)
        {
            var ide = services.GetRequiredService<Services.IdeIntegration>();
            // Started on the thread pool so composition does not wait for it; a fault there is not
            // awaited here.
            _ = Task.Run(ide.StartAsync);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Teardown is best-effort: a slow or failing stop must not surface here.
                try
                {
                    // Waits at most two seconds for the editor bridge to stop before the process
                    // exits.
                    var stop = ide.DisposeAsync().AsTask();
                    try { stop.Wait(TimeSpan.FromSeconds(2)); } catch { }
                }
                catch
                {
                }
            };
        }

        // Without this, a fire-and-forget background task that throws goes
        // unobserved; observing and logging it keeps a record of the failure.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ReportUnhandled(e.Exception, "An unobserved task failed.");
        };

        // The last resort: a thread throwing outside any try/catch is recorded
        // before the process goes down.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            ReportUnhandled(
                e.ExceptionObject as Exception,
                "An unhandled exception reached the app domain.");
        };

        return services;
    }

    static void ReportUnhandled(Exception? exception, string context)
    {
        // Record first, snapshot second: the snapshot write is file work and can
        // itself fail — it must never be the thing that kills this handler.
        try
        {
            if (exception is not null) LogToFile($"{context} {exception}");
            // AppState.Instance can still be null this early; it is passed on as is.
            SelfImprovementCapture.Unhandled(
                MileVan.App.Services.AppState.Instance?.SelfImprovementReporter,
                exception, context);
        }
        catch { }
    }

    /// <summary>
    /// Appended to milevan-app.log, timestamped; queued until the log path is known.
    /// </summary>
    public static void LogToFile(string message)
    {
        // Local wall-clock time with milliseconds and no date, for example "14:03:07.250 started".
        var line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
        if (_logPath is null)
        {
            _pendingLog.Enqueue(line);
            return;
        }

        TryAppend(line);
    }

    static void FlushPendingLog()
    {
        while (_pendingLog.TryDequeue(out var line)) TryAppend(line);
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are swallowed; any other exception
    /// propagates to the caller.
    /// </summary>
    static void TryAppend(string line)
    {
        // A log line is diagnostics, never a reason to down the app — the
        // Documents folder can be unwritable (some VM/share mounts, locked-down
        // environments) while everything else works fine.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(_logPath!, line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

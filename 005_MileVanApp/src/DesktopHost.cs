/*
 * Builds the desktop app's service container and process-wide hooks. It resolves data paths,
 * optionally adds a WebView remote-debugging port through the environment, sets up file-only
 * logging and registers singletons. It then stores the provider statically, flushes log lines
 * queued before the log path existed, starts IDE integration in the background, and hooks
 * process-exit and unhandled-exception events. The logging helpers share _logPath and the pending
 * queue, and CreateNativeServices must run before LogPath or GetServiceProvider return non-null
 * values.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using MileVan.App.Platforms.macOS.Services;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Projects;
using SydeTor.Chat;
using SydeTor.Coding.Projects;
using MileVan.App.Platforms.macOS;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.Secrets;

namespace MileVan.App;

/// <summary>Assembles the native service container and process wiring for the desktop app.</summary>
public static class DesktopHost
{
  /// <summary>
  /// Stays null until CreateNativeServices builds the container; the null-forgiving accessors below
  /// return null before then.
  /// </summary>
  private static IServiceProvider? _services;
  private static string? _logPath;
  /// <summary>
  /// Holds timestamped lines logged while _logPath is still null; a concurrent queue lets several
  /// threads enqueue safely.
  /// </summary>
  private static readonly ConcurrentQueue<string> _pendingLog = new();

  public static string LogPath => _logPath!;
  public static IServiceProvider GetServiceProvider() => _services!;

  /// <summary>Builds the native service provider — DI, file logging, data paths, and the native
  /// host stores.</summary>
  public static ServiceProvider CreateNativeServices()
  {
    var paths = new MileVanDataPaths();
    // Once this is set, LogToFile writes directly instead of queuing.
    _logPath = Path.Combine(paths.LogsDirectory, "milevan-app.log");

    // When a CDP port is requested and the browser args don't already carry one, add it.
    var cdpPort = Environment.GetEnvironmentVariable("MILEVAN_CDP_PORT");
    // A missing, non-numeric, zero or negative value leaves the browser arguments untouched.
    if (!string.IsNullOrEmpty(cdpPort) && int.TryParse(cdpPort, out var parsedPort) && parsedPort > 0)
    {
      var existing = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
      // With port 9222 and existing "--foo", the result is "--foo --remote-debugging-port=9222
      // --remote-allow-origins=*"; an existing debugging-port flag, in any case, is kept as is.
      if (string.IsNullOrWhiteSpace(existing) || !existing.Contains("--remote-debugging-port", StringComparison.OrdinalIgnoreCase))
      {
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
            $"{(string.IsNullOrWhiteSpace(existing) ? "" : existing + " ")}--remote-debugging-port={parsedPort} --remote-allow-origins=*");
      }
    }

    var builder = new NativeServicesBuilder();
    // Default providers are removed so output goes only to the file logger, filtered by category
    // prefix.
    builder.Logging.ClearProviders();
    builder.Logging.AddFilter("SydeTor", LogLevel.Information);
    builder.Logging.AddFilter("MileVan", LogLevel.Debug);
    builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
    builder.Logging.AddProvider(new FileLoggerProvider(_logPath));

    builder.Services.AddBlazorWebView();

    builder.Services.AddSingleton<IDictationLauncher, SydeTor.Chat.SystemDictationLauncher>();

    builder.Services.AddSingleton(paths);
    builder.Services.AddSingleton<AppPreferencesStore>();
    builder.Services.AddSingleton<WorkspaceSessionCatalog>();
    builder.Services.AddSingleton<UserSettingsFile>();
    builder.Services.AddHttpClient();
    builder.Services.AddSingleton<OllamaSetupClient>();
    builder.Services.AddSingleton<OpenModelDiscovery>();
    builder.Services.AddSingleton<AppState>();
    builder.Services.AddSingleton<MileVanUpdates>();
    builder.Services.AddSingleton<RepositoryOpener>();
    builder.Services.AddSingleton<CodingAppLibraryStore>();
    builder.Services.AddSingleton<FileAppProcedureStore>();
    // The factory hands the runtime the container's own FileAppProcedureStore instance, its
    // AcquireRunLease method as a delegate, and the data root.
    builder.Services.AddSingleton<CodingAppRuntime>(sp =>
    {
      var store = sp.GetRequiredService<FileAppProcedureStore>();
      return new CodingAppRuntime(store, paths.RootDirectory, store.AcquireRunLease);
    });
    builder.Services.AddSingleton<MyAppsService>();
    builder.Services.AddSingleton<IdeIntegration>();

    // The macOS native secure store.
    builder.Services.AddSingleton<IOsKeyStore, MacKeychainKeyStore>();

    builder.Services.AddSingleton<SydeTor.Coding.Computer.IMacDesktopDriver, MacDesktopDriver>();
    builder.Services.AddSingleton<IFolderPickerService, MacFolderPickerService>();

    var services = builder.Services.BuildServiceProvider();
    _services = services;
    // Queued lines are written after the path is known and keep the timestamps taken when they
    // were logged.
    FlushPendingLog();

    var ide = services.GetRequiredService<IdeIntegration>();
    // Start runs on the thread pool and is not awaited, so container creation returns without
    // waiting for it.
    _ = Task.Run(ide.Start);
    AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
      // Shutdown waits at most two seconds for disposal, and any error is swallowed so exit
      // proceeds.
      try { ide.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
      catch { }
    };

    TaskScheduler.UnobservedTaskException += (_, e) => ReportUnhandled(e.Exception, "An unobserved task failed.");
    AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        ReportUnhandled(e.ExceptionObject as Exception, "An unhandled exception reached the app domain.");

    return services;
  }

  private static void ReportUnhandled(Exception? exception, string context)
  {
    // Catch-all so a failure while reporting never throws out of an event handler.
    try
    {
      if (exception is not null) LogToFile($"{context} {exception}");
      // A null AppState.Instance passes a null reporter.
      SelfImprovementCapture.Unhandled(AppState.Instance?.SelfImprovementReporter, exception, context);
    }
    catch { }
  }

  /// <summary>Appends one line to the shared desktop log. Lines written before the log path
  /// is set are held and flushed once the container is built, so the earliest messages survive.</summary>
  public static void LogToFile(string message)
  {
    var line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
    if (_logPath is null)
    {
      _pendingLog.Enqueue(line);
      return;
    }

    TryAppend(line);
  }

  private static void FlushPendingLog()
  {
    while (_pendingLog.TryDequeue(out var line)) TryAppend(line);
  }

  private static void TryAppend(string line)
  {
    try
    {
      // The directory is recreated on every append in case it was removed; IO and permission
      // errors drop the line.
      Directory.CreateDirectory(Path.GetDirectoryName(_logPath!)!);
      File.AppendAllText(_logPath!, line + Environment.NewLine);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  /// <summary>Holds the service collection and the logging builder captured while
  /// registering logging.</summary>
  private sealed class NativeServicesBuilder
  {
    public ILoggingBuilder Logging { get; private set; } = null!;
    public IServiceCollection Services { get; } = new ServiceCollection();

    public NativeServicesBuilder()
    {
      // AddLogging invokes this callback during registration, capturing the ILoggingBuilder so
      // CreateNativeServices can configure it afterwards.
      Services.AddLogging(builder => Logging = builder);
    }
  }
}

using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileVan.Hosting;
using MileVan.Hosting.Projects;
using SydeTor.Coding;
using SydeTor.Coding.Ide;

namespace MileVan.App.Services;

/// <summary>
/// Desktop side of the editor integration. Starts the local bridge, launches IDEs, and routes an
/// accepted selection into the chosen operator chat.
/// </summary>
public sealed class IdeIntegration : IAsyncDisposable
{
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly EditorLauncher _launcher;
    /// <summary>
    /// Resolved from the provider on every access, so each read returns whatever AppState the
    /// provider gives at that moment.
    /// </summary>
    private AppState State => _services.GetRequiredService<AppState>();
    /// <summary>
    /// Serializes StartAsync and DisposeAsync, so a start that runs after disposal sees _disposed
    /// and creates no servers.
    /// </summary>
    private readonly SemaphoreSlim _bridgeLifetime = new(1, 1);
    private IdeBridgeServer? _bridge;
    private IdeCompanionServer? _companion;
    private AppState? _sessionOwner;
    private bool _disposed;

    /// <summary>Raised when a selection has been queued for a session, so Files moves to that session's Chat.</summary>
    public event Action<string>? SelectionRouted;

    /// <summary>Raised to show a desktop notice (launch failed, session unavailable).</summary>
    public event Action<string, bool>? Notice;

    /// <summary>
    /// Per-session queues of formatted references, keyed by session id with ordinal comparison,
    /// held until TakePending removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<string>> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// The default launcher routes URI and file opens through DesktopPlatform.
    /// </summary>
    public IdeIntegration(IServiceProvider services, ILoggerFactory loggers, EditorLauncher? launcher = null)
    {
        _services = services;
        _logger = loggers.CreateLogger<IdeIntegration>();
        _launcher = launcher ?? new EditorLauncher(
            OpenUriAsync,
            OpenDefaultAsync);
    }

    /// <summary>The session open in the desktop shell, mirrored from the chat surface; the preferred routing target.</summary>
    public string? ActiveSessionId { get; set; }

    /// <summary>Binds route-time session reads to the window currently using this integration.</summary>
    internal void AttachSessionOwner(AppState owner) => Volatile.Write(ref _sessionOwner, owner);

    /// <summary>Point-in-time label for the shell's Open control; the click still resolves the configuration.</summary>
    public string OpenLabel => string.IsNullOrWhiteSpace(State.Preferences.Current.EditorCommand) ? "Open in VS Code" : "Open in editor";

    /// <summary>
    /// Brings the loopback bridge up. Safe to call more than once (hot reload).
    /// </summary>
    public async Task StartAsync()
    {
        await _bridgeLifetime.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeated starts return here once a bridge exists, and nothing starts after disposal.
            if (_disposed || _bridge != null)
            {
                return;
            }
            var version = typeof(IdeIntegration).Assembly.GetName().Version?.ToString();
            _bridge = new IdeBridgeServer(
                "milevan",
                "Lanverel Code",
                version,
                DeliverAsync,
                _logger);
            // A false return only skips the log line; the companion surface below still starts.
            if (_bridge.Start())
            {
                _logger.LogInformation("Editor bridge listening; discovery record {Path}", _bridge.DiscoveryPath);
            }

            // Companion surface: the IDE drives the desktop's own tasks through the
            // window's session owner. The lookup returns null while no window is attached.
            var sessions = _services.GetRequiredService<WorkspaceSessionCatalog>();
            var paths = _services.GetRequiredService<MileVanDataPaths>();
            // The owner is read at call time, so a window attached after start is still found.
            // With no window attached the lookup yields null.
            var bridge = new IdeCompanionTasks(sessions, paths, runner => Volatile.Read(ref _sessionOwner)?.TryGetRunner(runner));
            var creation = new IdeTaskCreation(sessions, paths, bridge, (task, ct) =>
            {
                // Task creation fails while no window is attached, or after disposal has cleared
                // the owner.
                var owner = Volatile.Read(ref _sessionOwner) ?? throw new InvalidOperationException("The desktop is still opening.");
                return owner.EditorOwners.OpenAsync(task, owner.TryGetRunner, ct);
            });
            _companion = new IdeCompanionServer(bridge.ProfileId, bridge, _logger, creationAuthority: creation);
            await _companion.StartAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Start failures are logged and swallowed, so the app keeps running without the
            // bridge.
            _logger.LogWarning(exception, "Editor bridge did not start");
            DesktopHost.LogToFile("Editor bridge did not start: " + exception.Message);
        }
        finally
        {
            _bridgeLifetime.Release();
        }
    }

    /// <summary>
    /// Opens a file, optionally at a line: the focused editor when available.
    /// </summary>
    public async Task<bool> OpenAsync(EditorTarget target, string repositoryRoot, CancellationToken ct = default)
    {
        EditorOpenResult result;
        try
        {
            result = await _launcher.OpenAsync(target, repositoryRoot, State.Preferences.Current.EditorCommand, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates. Any other failure becomes a failed result with a
            // generic message and raises Notice.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Open in editor failed");
            result = new EditorOpenResult(false, "Could not open the file in your editor.");
        }
        if (!result.Opened)
        {
            Notice?.Invoke(result.Message, false);
        }
        return result.Opened;
    }

    /// <summary>Opens a workspace folder in the focused editor (the app workspace flow).</summary>
    public async Task<bool> OpenWorkspaceAsync(string root)
    {
        // Unlike OpenAsync, exceptions from the launcher propagate to the caller here.
        var result = await _launcher.OpenWorkspaceAsync(root, State.Preferences.Current.EditorCommand).ConfigureAwait(false);
        if (!result.Opened)
        {
            Notice?.Invoke(result.Message, false);
        }
        return result.Opened;
    }

    /// <summary>Removes and returns the references queued for a session, joined by blank lines, or null when none.</summary>
    public string? TakePending(string sessionId)
    {
        // TryRemove takes the whole queue at once. A delivery that arrives after this creates a
        // fresh queue through GetOrAdd and waits for the next take.
        if (!_pending.TryRemove(sessionId, out var queue))
        {
            return null;
        }
        var references = queue.ToArray();
        // Example: queued "a" and "b" return "a\n\nb". An empty queue returns null.
        return references.Length != 0 ? string.Join("\n\n", references) : null;
    }

    /// <summary>
    /// Picks one open session and queues the reference, tells the caller which one, and raises the window.
    /// </summary>
    private async Task<IdeDeliveryResult> DeliverAsync(IdeSelection selection, CancellationToken ct)
    {
        var sessions = await State.Sessions.ObserveListAsync(null, ct).ConfigureAwait(false);
        // The last argument is true only for top-level sessions, those without a parent.
        var candidates = sessions
            .Select(s => new IdeSessionCandidate(s.Id, s.RepositoryRoot, s.LastActivityUtc, s.ParentSessionId is null))
            .ToList();
        // ActiveSessionId is passed as the preferred target. A null result means no open session
        // fits the selected file.
        var chosen = IdeSessionRouter.Choose(candidates, selection.File, ActiveSessionId);
        if (chosen is null)
        {
            const string unavailable = "Open a session for this repository in Lanverel Code, then send the selection again.";
            Notice?.Invoke(unavailable, false);
            return new IdeDeliveryResult(false, unavailable, null);
        }

        var reference = IdeReferenceFormatter.Format(selection, chosen.RepositoryRoot);
        // Enqueued before SelectionRouted fires, so a handler that switches to Chat and calls
        // TakePending finds the reference.
        _pending.GetOrAdd(chosen.Id, _ => new ConcurrentQueue<string>()).Enqueue(reference);
        SelectionRouted?.Invoke(chosen.Id);
        await BringToFrontAsync().ConfigureAwait(false);
        // The title comes from the same snapshot used for routing. A missing or blank title reads
        // as "the session".
        var title = sessions.FirstOrDefault(s => s.Id == chosen.Id)?.Title;
        var destination = string.IsNullOrWhiteSpace(title) ? "the session" : "\"" + title + "\"";
        return new IdeDeliveryResult(true, "Added to " + destination + " in Lanverel Code.", chosen.Id);
    }

    /// <summary>
    /// Runs on the platform dispatcher. A failure is only logged, so the delivery is still reported
    /// as successful.
    /// </summary>
    private static Task BringToFrontAsync() => DesktopPlatform.InvokeAsync(() =>
    {
        try
        {
            DesktopPlatform.BringToFront();
        }
        catch (Exception exception)
        {
            DesktopHost.LogToFile("Bring to front failed: " + exception.Message);
        }
    });

    private static Task<bool> OpenUriAsync(Uri uri) => DesktopPlatform.OpenUriAsync(uri);

    private static Task<bool> OpenDefaultAsync(string path) => DesktopPlatform.OpenFileAsync(path);

    public async ValueTask DisposeAsync()
    {
        await _bridgeLifetime.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Cleared first so companion lookups see no owner while the servers shut down.
            Volatile.Write(ref _sessionOwner, null);
            if (_companion != null)
            {
                await _companion.DisposeAsync().ConfigureAwait(false);
            }
            if (_bridge != null)
            {
                await _bridge.DisposeAsync().ConfigureAwait(false);
            }
            // Fields are cleared only after both disposals finish. _disposed stays true, so
            // StartAsync never recreates them.
            _companion = null;
            _bridge = null;
        }
        finally
        {
            _bridgeLifetime.Release();
        }
    }
}

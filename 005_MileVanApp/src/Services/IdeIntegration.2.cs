/*
 * Links an editor-side bridge to the app's sessions in both directions. Start creates one
 * IdeBridgeServer and passes DeliverAsync as its callback. Each incoming selection is matched to a
 * session, formatted as a reference and queued under that session's id. SelectionRouted then
 * announces it and the window is brought forward, and the UI later drains the queue with
 * TakePending. OpenAsync goes the other way, asking EditorLauncher to open a target using the
 * configured editor command or the default handlers, and raises Notice when that fails.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding.Ide;
using MileVan.Hosting;

namespace MileVan.App.Services;

public sealed class IdeIntegration(IServiceProvider services, ILoggerFactory loggers) : IAsyncDisposable
{
    private readonly IServiceProvider _services = services;
    private readonly ILogger _logger = loggers.CreateLogger<IdeIntegration>();
    /// <summary>
    /// The launcher gets two delegates, a URI opener and a default file opener, and both go through
    /// DesktopPlatform.
    /// </summary>
    private readonly EditorLauncher _launcher = new(OpenUriAsync, OpenDefaultAsync);
    private IdeBridgeServer? _bridge;

    /// <summary>
    /// AppState is resolved from the provider on each access rather than captured at construction.
    /// </summary>
    private AppState State => _services.GetRequiredService<AppState>();
    /// <summary>
    /// Deliveries arrive on the bridge callback while the UI takes entries, so both the map and
    /// each per-session queue are concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<string>> _pending = new(StringComparer.Ordinal);

    public string? ActiveSessionId { get; set; }
    public event Action<string>? SelectionRouted;
    public event Action<string, bool>? Notice;

    /// <summary>
    /// A blank or whitespace EditorCommand means the default label is shown.
    /// </summary>
    public string OpenLabel => string.IsNullOrWhiteSpace(State.Preferences.Current.EditorCommand) ? "Open in VS Code" : "Open in editor";

    public void Start()
    {
        // A second call does nothing while a bridge exists. After DisposeAsync clears the bridge,
        // Start can create a new one.
        if (_bridge is not null) return;
        try
        {
            var version = GetType().Assembly.GetName().Version?.ToString();
            _bridge = new IdeBridgeServer("milevan", "Lanverel Code", version, DeliverAsync, _logger);
            _bridge.Start();
            _logger.LogInformation("Editor bridge listening; discovery record {Path}", _bridge.DiscoveryPath);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Editor bridge did not start");
            DesktopHost.LogToFile("Editor bridge did not start: " + exception.Message);
        }
    }

    public async Task<bool> OpenAsync(EditorTarget target, string repositoryRoot)
    {
        EditorOpenResult result;
        try
        {
            // Because of ConfigureAwait(false), the code after the await, including Notice
            // handlers, may run on a thread-pool thread.
            result = await _launcher.OpenAsync(target, repositoryRoot, State.Preferences.Current.EditorCommand).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Open in editor failed");
            // An exception becomes a failed result, so callers only ever see a bool, and the user
            // sees a notice.
            result = new EditorOpenResult(false, "Could not open the file in your editor.");
        }
        if (!result.Opened) Notice?.Invoke(result.Message, false);
        return result.Opened;
    }

    public string? TakePending(string sessionId)
    {
        // TryRemove takes the whole queue, so each reference is handed out once. For example,
        // queued "a" and "b" come back as "a\n\nb".
        if (!_pending.TryRemove(sessionId, out var queue)) return null;
        var entries = queue.ToArray();
        return entries.Length == 0 ? null : string.Join("\n\n", entries);
    }

    private async Task<IdeDeliveryResult> DeliverAsync(IdeSelection selection, CancellationToken ct)
    {
        var sessions = await State.Sessions.ListAsync(ct: ct).ConfigureAwait(false);
        // The last argument is true for top-level sessions, meaning those without a parent.
        var candidates = sessions.Select(s => new IdeSessionCandidate(s.Id, s.RepositoryRoot, s.LastActivityUtc, s.ParentSessionId is null)).ToList();
        var chosen = IdeSessionRouter.Choose(candidates, selection.File, ActiveSessionId);
        // When no session matches, the user is told and the bridge gets a failed result with the
        // same text.
        if (chosen is null)
        {
            Notice?.Invoke("Open a session for this repository in Lanverel Code, then send the selection again.", false);
            return new IdeDeliveryResult(false, "Open a session for this repository in Lanverel Code, then send the selection again.");
        }
        var reference = IdeReferenceFormatter.Format(selection, chosen.RepositoryRoot);
        // GetOrAdd creates the session's queue on its first delivery.
        _pending.GetOrAdd(chosen.Id, _ => new()).Enqueue(reference);
        SelectionRouted?.Invoke(chosen.Id);
        await BringToFrontAsync().ConfigureAwait(false);
        // The title comes from the listing fetched above. A missing or blank title falls back to
        // generic wording.
        var title = sessions.FirstOrDefault(s => s.Id == chosen.Id)?.Title;
        return new IdeDeliveryResult(true, "Added to " + (string.IsNullOrWhiteSpace(title) ? "the session" : "\"" + title + "\"") + " in Lanverel Code.", chosen.Id);
    }

    private static Task BringToFrontAsync() => DesktopPlatform.InvokeAsync(() =>
    {
        try { DesktopPlatform.BringToFront(); }
        catch (Exception exception) { DesktopHost.LogToFile("Bring to front failed: " + exception.Message); }
    });

    private static Task<bool> OpenUriAsync(Uri uri) => DesktopPlatform.OpenUriAsync(uri);
    private static Task<bool> OpenDefaultAsync(string path) => DesktopPlatform.OpenFileAsync(path);

    public async ValueTask DisposeAsync()
    {
        // Clearing the field after disposal lets a later Start create a new bridge.
        if (_bridge is not null) await _bridge.DisposeAsync().ConfigureAwait(false);
        _bridge = null;
    }
}

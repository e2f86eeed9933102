/*
 * Keeps one headless Chromium page behind a single-slot semaphore, so that opening, captures,
 * input, role checks and URL validations never overlap. OpenAsync has to run first, because every
 * other path reaches the page through Page, which throws when the page is null or closed. Each
 * capture stores a layout fingerprint under a new observation id and discards the previous one.
 * Point lookups and CheckObservationAsync compare the live fingerprint against that stored one, so
 * a frame stays usable only while the page still matches it. Page event handlers feed a bounded
 * diagnostics list under that list's own lock, and that list is read and cleared without the gate.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Playwright;
using SydeTor.Abstractions.Computer;
using SydeTor.Coding.Projects;
using SydeTor.Missions;

namespace MileVan.Hosting.Projects;

/// <summary>
/// The task preview's browser: a headless Chromium page (through Playwright) on the app's loopback address.
/// It takes screenshots at the preview viewports, finds the element under a point, takes input through
/// <see cref="PlaywrightComputerSurface"/>, runs saved checks by accessibility role and name, and keeps the
/// page's console, error and network diagnostics.
/// </summary>
public sealed class PlaywrightTaskPreviewBrowser : ITaskPreviewBrowser, ITaskPreviewInputBrowser, ITaskPreviewCheckBrowser, ITaskPreviewDiagnosticsBrowser
{
    /// <summary>
    /// Once the list holds more than this many entries, the oldest is removed and counted in
    /// _dropped.
    /// </summary>
    private const int KeptDiagnostics = 100;
    /// <summary>
    /// A message longer than this is cut to this length, an ellipsis is appended, and the cut is
    /// counted in _truncated.
    /// </summary>
    private const int MaxDiagnosticText = 2000;
    /// <summary>
    /// Every page operation holds this one-slot gate. Diagnostics lock the list instead, because
    /// Playwright raises page events outside these calls.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps observation id to layout fingerprint. It holds at most the newest capture's entry,
    /// because each capture clears it first.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _layouts = new();
    private readonly LinkedList<TaskPreviewDiagnostic> _diagnostics = new();
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    private IPage? _page;
    private PlaywrightComputerSurface? _surface;
    /// <summary>
    /// The surface reads this field through a lambda, so each ObserveInputAsync or ActInputAsync
    /// can swap in the caller's check without rebuilding the surface. It starts as a no-op.
    /// </summary>
    private Func<CancellationToken, Task> _authorize = _ => Task.CompletedTask;
    /// <summary>
    /// The viewport last applied; ResizeAsync skips resizing when it already matches.
    /// </summary>
    private TaskPreviewViewport? _viewport;
    /// <summary>
    /// Stamped on each diagnostic with a pre-increment, so ids start at 1. ClearDiagnosticsAsync
    /// does not reset it, so ids keep rising after a clear.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Per-kind counts plus the dropped and truncated counts. They are read and written only under
    /// the _diagnostics lock.
    /// </summary>
    private int _warnings, _errors, _pageErrors, _failed, _http, _dropped, _truncated;

    /// <summary>
    /// This is null before OpenAsync and after DisposeAsync, and it also fails once Playwright
    /// reports the page closed.
    /// </summary>
    private IPage Page => _page is { IsClosed: false } page ? page : throw new InvalidOperationException("The preview browser closed. Start the preview again.");

    /// <summary>The size of <paramref name="viewport"/> in CSS pixels.</summary>
    public static (int Width, int Height) Size(TaskPreviewViewport viewport)
        => viewport == TaskPreviewViewport.Mobile ? (390, 844) : (1280, 800);

    public async Task<string> OpenAsync(Uri url, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A second open on a live instance is refused rather than replacing the page.
            if (_page is not null) throw new InvalidOperationException("The preview browser is already open.");
            _playwright = await Playwright.CreateAsync().ConfigureAwait(false);
            // WaitAsync(ct) only stops the await on cancellation; the launch itself is not
            // cancelled.
            _browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true }).WaitAsync(ct).ConfigureAwait(false);
            var (width, height) = Size(TaskPreviewViewport.Desktop);
            var context = await _browser.NewContextAsync(new BrowserNewContextOptions { ViewportSize = new ViewportSize { Width = width, Height = height } }).ConfigureAwait(false);
            _page = await context.NewPageAsync().ConfigureAwait(false);
            _viewport = TaskPreviewViewport.Desktop;
            // Handlers are attached before navigation, so console errors and failed requests
            // during the first load are recorded.
            Listen(_page);
            // Navigation waits for the load event, for at most 30 seconds.
            await _page.GotoAsync(url.ToString(), new PageGotoOptions { WaitUntil = WaitUntilState.Load, Timeout = 30_000 }).WaitAsync(ct).ConfigureAwait(false);
            _surface = new PlaywrightComputerSurface(_page, token => _authorize(token));
            // The caller receives the loaded address as passed through SafeUrl, not the raw page
            // URL.
            return PlaywrightComputerSurface.SafeUrl(_page.Url);
        }
        finally { _gate.Release(); }
    }

    public async Task CheckAsync(TaskPreviewRun run, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { CheckOrigin(run); }
        finally { _gate.Release(); }
    }

    private void CheckOrigin(TaskPreviewRun run)
    {
        if (!Uri.TryCreate(Page.Url, UriKind.Absolute, out var at) || at.GetLeftPart(UriPartial.Authority) != run.Origin)
            throw new InvalidOperationException("The preview left the app's local address. Stop and start the preview again.");
    }

    public async Task<TaskPreviewFrame> CaptureAsync(TaskPreviewRun run, TaskPreviewViewport viewport, TaskPreviewPoint? point, TaskPreviewFrame? previous, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(run);
            await ResizeAsync(viewport).ConfigureAwait(false);
            TaskPreviewElement? element = null;
            if (point is not null)
            {
                // A point is accepted only against the newest frame. The ids must match, the id
                // must still be in _layouts, and the live layout must equal the stored
                // fingerprint; otherwise the point could land on a different element.
                if (previous is null || previous.ObservationId != point.ObservationId ||
                    !_layouts.TryGetValue(previous.ObservationId, out var seen) ||
                    seen != await PlaywrightComputerSurface.CaptureLayoutFingerprintAsync(Page, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("Refresh the preview and select the element again.");
                // The point is in screenshot pixels, and elementFromPoint takes CSS pixels. With a
                // ratio of 2, the point (400, 300) becomes (200, 150).
                var scale = await Page.EvaluateAsync<double>("() => devicePixelRatio").ConfigureAwait(false);
                // The script returns null when nothing is at the point. The role comes from an
                // explicit role attribute, else a small tag map, else empty. The label is the
                // first non-empty of aria-label, alt, title, innerText and value, trimmed and cut
                // to 200 characters.
                var found = await Page.EvaluateAsync<JsonElement>("""
([x, y]) => {
  const e = document.elementFromPoint(x, y);
  if (!e) return null;
  const implicit = {A:'link',BUTTON:'button',INPUT:'textbox',SELECT:'combobox',TEXTAREA:'textbox',IMG:'img',H1:'heading',H2:'heading',H3:'heading',NAV:'navigation',UL:'list',LI:'listitem'};
  const label = (e.getAttribute('aria-label') || e.getAttribute('alt') || e.getAttribute('title') || e.innerText || e.value || '').trim();
  return { tag: e.tagName.toLowerCase(), role: e.getAttribute('role') || implicit[e.tagName] || '', label: label.slice(0, 200) };
}
""", new[] { point.X / scale, point.Y / scale }).ConfigureAwait(false);
                // A null result leaves element null, but the frame is still produced.
                if (found.ValueKind == JsonValueKind.Object)
                    element = new TaskPreviewElement(found.GetProperty("tag").GetString() ?? "", found.GetProperty("role").GetString() ?? "", found.GetProperty("label").GetString() ?? "");
            }
            var png = await Page.ScreenshotAsync(new PageScreenshotOptions { Type = ScreenshotType.Png, Timeout = 15_000 }).WaitAsync(ct).ConfigureAwait(false);
            var observationId = Guid.NewGuid().ToString("N");
            // Clearing before storing makes this frame the only one that a later point selection
            // or CheckObservationAsync accepts.
            _layouts.Clear();
            _layouts[observationId] = await PlaywrightComputerSurface.CaptureLayoutFingerprintAsync(Page, ct).ConfigureAwait(false);
            // A PNG stores width and height as big-endian 32-bit integers at bytes 16 and 20, just
            // after the 8-byte signature and the IHDR length and type. The frame size is therefore
            // read from the image itself, not from Size.
            return new TaskPreviewFrame(run, viewport, observationId, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)),
                BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)), png, DateTimeOffset.UtcNow, PlaywrightComputerSurface.SafeUrl(Page.Url), element);
        }
        finally { _gate.Release(); }
    }

    public async Task CheckObservationAsync(TaskPreviewFrame frame, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(frame.Run);
            // Three things must still hold: the frame is the newest capture, the sanitized URL is
            // unchanged, and the layout fingerprint is unchanged.
            if (!_layouts.TryGetValue(frame.ObservationId, out var seen) || PlaywrightComputerSurface.SafeUrl(Page.Url) != frame.Location ||
                seen != await PlaywrightComputerSurface.CaptureLayoutFingerprintAsync(Page, ct).ConfigureAwait(false))
                throw new InvalidOperationException("The preview changed since this capture. Refresh before attaching it.");
        }
        finally { _gate.Release(); }
    }

    public async Task<ComputerObservation> ObserveInputAsync(TaskPreviewRun run, TaskPreviewViewport viewport, Func<CancellationToken, Task> check, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(run);
            await ResizeAsync(viewport).ConfigureAwait(false);
            // The check stays installed after this call returns and applies to later surface
            // actions until it is replaced.
            _authorize = check;
            return await _surface!.ObserveAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<ComputerActionResult> ActInputAsync(TaskPreviewRun run, ComputerActionBatch batch, Func<CancellationToken, Task> check, Action<ComputerAction> beforeAction, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(run);
            _authorize = check;
            // One action a batch, so the caller's check runs right before each one; each next batch names the
            // observation the previous one returned.
            var observationId = batch.ObservationId;
            ComputerActionResult? last = null;
            var completed = 0;
            foreach (var action in batch.Actions)
            {
                // Runs before each action is sent, including an action that then fails.
                beforeAction(action);
                // Each action is sent as its own one-action batch, chained to the observation the
                // previous step returned.
                last = await _surface!.ExecuteBatchAsync(batch with { ObservationId = observationId, Actions = [action] }, ct).ConfigureAwait(false);
                completed += last.CompletedActions;
                // Stops at the first failure, or when there is no observation to chain the next
                // action to.
                if (!last.Succeeded || last.Observation is null) break;
                observationId = last.Observation.ObservationId;
            }
            // The last step's result is returned, carrying the total completed count and the
            // caller's starting observation id.
            return last! with { CompletedActions = completed, BeforeObservationId = batch.ObservationId };
        }
        finally { _gate.Release(); }
    }

    public async Task<TaskPreviewCheckObservation> AssertAsync(TaskPreviewRun run, TaskPreviewCheckAssertion assertion, Func<CancellationToken, Task> identity, CancellationToken ct)
    {
        // Validated before taking the gate. Enum.TryParse also accepts numeric text, so IsDefined
        // rejects values such as "999", while "Button" parses regardless of case.
        if (!Enum.TryParse<AriaRole>(assertion.Role, ignoreCase: true, out var role) || !Enum.IsDefined(role))
            throw new ArgumentException("Use an accessibility role such as button, link or heading.", nameof(assertion));
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(run);
            await ResizeAsync(assertion.Viewport).ConfigureAwait(false);
            // identity runs before the lookup and again before the result is built. An exception
            // from either call ends the check without an observation.
            await identity(ct).ConfigureAwait(false);
            var locator = Page.GetByRole(role, new PageGetByRoleOptions { Name = assertion.Name, Exact = true });
            var count = await locator.CountAsync().WaitAsync(ct).ConfigureAwait(false);
            string? text = null;
            // Only the first match decides visibility and text; further matches are counted and
            // otherwise ignored.
            var visible = count > 0 && await locator.First.IsVisibleAsync().WaitAsync(ct).ConfigureAwait(false);
            if (visible) text = (await locator.First.InnerTextAsync(new LocatorInnerTextOptions { Timeout = 15_000 }).WaitAsync(ct).ConfigureAwait(false)).Trim();
            // With no ExactText, visibility alone matches; otherwise the trimmed inner text must
            // be equal exactly.
            var matched = visible && (assertion.ExactText is null || text == assertion.ExactText);
            // The detail names the first failing step in order: missing, then hidden, then wrong
            // text.
            var detail = count == 0 ? $"No {assertion.Role} named \"{assertion.Name}\" is on the page."
                : !visible ? $"The {assertion.Role} named \"{assertion.Name}\" is not visible."
                : !matched ? $"The {assertion.Role} shows different text." : "Found.";
            await identity(ct).ConfigureAwait(false);
            // The reported size is the nominal viewport size, not a measured one.
            var (width, height) = Size(assertion.Viewport);
            return new TaskPreviewCheckObservation(assertion.Viewport, width, height, DateTimeOffset.UtcNow, PlaywrightComputerSurface.SafeUrl(Page.Url), matched, detail, text);
        }
        finally { _gate.Release(); }
    }

    public async Task ValidateDocumentAsync(TaskPreviewRun run, TaskPreviewCheckObservation observed, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CheckOrigin(run);
            // Only the sanitized URL is compared; query parts removed by SafeUrl do not count.
            if (PlaywrightComputerSurface.SafeUrl(Page.Url) != observed.Location)
                throw new InvalidOperationException("The preview navigated while checking. Run the check again.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Taken without the gate. The lock keeps the counters and the copied array consistent with
    /// each other.
    /// </summary>
    public Task<TaskPreviewDiagnosticsSnapshot> ReadDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_diagnostics)
            return Task.FromResult(new TaskPreviewDiagnosticsSnapshot(run,
                new TaskPreviewDiagnosticSummary(_warnings, _errors, _pageErrors, _failed, _http, _dropped, _truncated), _diagnostics.ToArray()));
    }

    public Task ClearDiagnosticsAsync(TaskPreviewRun run, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_diagnostics)
        {
            _diagnostics.Clear();
            _warnings = _errors = _pageErrors = _failed = _http = _dropped = _truncated = 0;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nulling _page makes every later Page access throw.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_browser is not null) await _browser.CloseAsync().ConfigureAwait(false);
        _playwright?.Dispose();
        _page = null;
    }

    private async Task ResizeAsync(TaskPreviewViewport viewport)
    {
        // Avoids a resize call, and the relayout it could cause, when the size is already set.
        if (_viewport == viewport) return;
        var (width, height) = Size(viewport);
        await Page.SetViewportSizeAsync(width, height).ConfigureAwait(false);
        _viewport = viewport;
    }

    private void Listen(IPage page)
    {
        page.Console += (_, message) =>
        {
            // Only console warnings and errors are kept; log and info messages are ignored.
            if (message.Type is "warning" or "error")
                Add(message.Type == "error" ? TaskPreviewDiagnosticKind.ConsoleError : TaskPreviewDiagnosticKind.ConsoleWarning, message.Text, message.Location, null);
        };
        page.PageError += (_, error) => Add(TaskPreviewDiagnosticKind.PageError, error, null, null);
        page.RequestFailed += (_, request) => Add(TaskPreviewDiagnosticKind.FailedRequest, request.Failure, request.Url, null);
        page.Response += (_, response) =>
        {
            // Any status of 400 or more is recorded, with the status text as the message.
            if (response.Status >= 400) Add(TaskPreviewDiagnosticKind.HttpError, response.StatusText, response.Url, response.Status);
        };
    }

    private void Add(TaskPreviewDiagnosticKind kind, string? message, string? location, int? status)
    {
        lock (_diagnostics)
        {
            switch (kind)
            {
                case TaskPreviewDiagnosticKind.ConsoleWarning: _warnings++; break;
                case TaskPreviewDiagnosticKind.ConsoleError: _errors++; break;
                case TaskPreviewDiagnosticKind.PageError: _pageErrors++; break;
                case TaskPreviewDiagnosticKind.FailedRequest: _failed++; break;
                // Any kind not listed above is counted as an HTTP error.
                default: _http++; break;
            }
            // For example, a 2500-character message keeps its first 2000 characters plus "…".
            if (message?.Length > MaxDiagnosticText)
            {
                message = message[..MaxDiagnosticText] + "…";
                _truncated++;
            }
            // A console location reads "url:line:column"; the address is kept without its query.
            int? line = null, column = null;
            if (location is not null && kind is TaskPreviewDiagnosticKind.ConsoleError or TaskPreviewDiagnosticKind.ConsoleWarning)
            {
                var parts = location.Split(':');
                if (parts.Length >= 3 && int.TryParse(parts[^2], out var l) && int.TryParse(parts[^1], out var c))
                    (location, line, column) = (string.Join(':', parts[..^2]), l, c);
            }
            if (location is not null) location = PlaywrightComputerSurface.SafeUrl(location);
            _diagnostics.AddLast(new TaskPreviewDiagnostic(++_sequence, kind, DateTimeOffset.UtcNow, message, location, line, column, status));
            // Trimming after adding keeps exactly KeptDiagnostics entries, the newest ones.
            if (_diagnostics.Count > KeptDiagnostics)
            {
                _diagnostics.RemoveFirst();
                _dropped++;
            }
        }
    }
}

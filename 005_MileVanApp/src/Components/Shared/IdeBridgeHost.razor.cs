using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using MileVan.App.Services;
using SydeTor.Coding.Ide;

namespace MileVan.App.Components.Shared;

/// <summary>
/// JS <-> Razor bridge for the IDE integration surface:
/// <list type="bullet">
///   <item><description>. File-reference clicks registered on the JS side
///     call <see cref="OpenFileReference"/>.</description></item>
///   <item><description>. Tracks the active session id from
///     <see cref="NavigationManager.LocationChanged"/> and opens the session
///     the IDE routes a selection to.</description></item>
///   <item><description>. Shows IDE notices as a transient toast.</description></item>
/// </list>
/// </summary>
public class IdeBridgeHost : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Held so the JS side can call OpenFileReference; disposed last, after the JS side has been
    /// asked to unregister.
    /// </summary>
    private DotNetObjectReference<IdeBridgeHost>? _self;
    private IdeNotice? _notice;
    private bool _disposed;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState App { get; set; } = default!;
    [Inject] private IdeIntegration Ide { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Seeds the active session from the current URL, since LocationChanged fires only on later
        // navigations.
        Ide.ActiveSessionId = AppNavigation.SessionIdFrom(
            Nav.ToBaseRelativePath(Nav.Uri));
        Nav.LocationChanged += OnLocationChanged;
        Ide.SelectionRouted += OnSelectionRouted;
        Ide.Notice += OnNotice;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // JS interop is not available before the first render, so registration waits until here.
        _self = DotNetObjectReference.Create(this);
        try
        {
            // A failed registration is swallowed so the page still works; file-reference clicks
            // simply do nothing.
            await JS.InvokeVoidAsync("milevan.registerFileReferences", _self);
        }
        catch (Exception exception) when (exception is JSException or InvalidOperationException)
        {
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) =>
        Ide.ActiveSessionId = AppNavigation.SessionIdFrom(
            Nav.ToBaseRelativePath(e.Location));

    /// <summary>
    /// The IDE selected code for <paramref name="sessionId"/>; make that
    /// session active here so its blocks are the panel that's open.
    /// </summary>
    private void OnSelectionRouted(string sessionId) =>
        InvokeAsync(() =>
        {
            // IDE events can arrive after disposal; _disposed stops navigation on a torn-down
            // component.
            if (_disposed)
            {
                return;
            }
            // Navigates only when the session differs, which avoids pushing a duplicate history
            // entry.
            if (!string.Equals(Ide.ActiveSessionId, sessionId, StringComparison.Ordinal))
            {
                Nav.NavigateTo(AppNavigation.SessionUrl(sessionId),
                    forceLoad: false, replace: false);
            }
        });

    /// <summary>
    /// Show an IDE action result as a transient toast,
    /// independent of whatever page is open. Replaces any notice already
    /// showing and auto-clears after a few seconds.
    /// </summary>
    private void OnNotice(string text, bool ok) =>
        InvokeAsync(async () =>
        {
            if (_disposed)
            {
                return;
            }
            // Each notice is a new record instance, so ReferenceEquals below tells whether a newer
            // notice replaced this one during the delay.
            var notice = new IdeNotice(text, ok);
            _notice = notice;
            StateHasChanged();
            await Task.Delay(TimeSpan.FromSeconds(6));
            // Clears only its own notice. If A shows and B arrives 4 s later, A's timer at 6 s
            // leaves B, which clears itself at 10 s.
            if (!_disposed && ReferenceEquals(_notice, notice))
            {
                _notice = null;
                StateHasChanged();
            }
        });

    [JSInvokable]
    public async Task OpenFileReference(string text)
    {
        // Text that does not parse as a file reference is ignored.
        if (!FileReferenceParser.TryParse(text, out var target))
        {
            return;
        }
        // File references are repo-relative: resolve against the active
        // session's repository when it has one, else the app's repository.
        var repoRoot = App.RepositoryRoot;
        var sessionId = Ide.ActiveSessionId;
        // Falls back to the app repository when there is no active session or the session can no
        // longer be found.
        if (sessionId is not null)
        {
            var session = await App.Sessions.GetAsync(sessionId);
            if (session is not null)
            {
                repoRoot = session.RepositoryRoot;
            }
        }
        await Ide.OpenAsync(target, repoRoot);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so toast and selection callbacks already queued see it and stop.
        _disposed = true;
        Nav.LocationChanged -= OnLocationChanged;
        Ide.SelectionRouted -= OnSelectionRouted;
        Ide.Notice -= OnNotice;
        try
        {
            await JS.InvokeVoidAsync("milevan.unregisterFileReferences");
        }
        catch (Exception exception) when (exception is JSException or InvalidOperationException or JSDisconnectedException or TaskCanceledException)
        {
        }
        _self?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var notice = _notice;
        if (notice is null)
        {
            // Renders nothing without a notice, so the host takes no space between toasts.
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-toast " + (notice.Ok ? "sc-toast--ok" : ""));
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "sc-toast__text");
        builder.AddContent(5, notice.Text);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "sc-btn sc-btn--ghost sc-btn--sm");
        builder.AddAttribute(10, "aria-label", "Dismiss");
        // Dismiss only clears the notice; the pending timer then finds a different reference and
        // leaves state alone.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => { _notice = null; }));
        builder.AddMarkupContent(12, "✕");
        builder.CloseElement();
        builder.CloseElement();
    }

    private sealed record IdeNotice(string Text, bool Ok);
}

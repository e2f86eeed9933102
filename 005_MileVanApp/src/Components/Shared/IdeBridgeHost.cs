/*
 * Keeps the IDE integration's active session id in step with the current route, navigates to a
 * session when the IDE routes a selection there, and shows IDE notices as a toast that clears
 * itself after six seconds. After the first render it passes a .NET object reference to the page
 * script, so clicked file references call back into OpenFileReference. That method resolves the
 * path against the active session's workspace or, when there is no active session id, against the
 * repository root. Handlers attached in OnInitialized are detached in DisposeAsync, and the
 * _disposed flag stops queued callbacks from touching the component after that.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Services;
using SydeTor.Coding.Ide;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Glue between the native IDE and the web UI:
/// it keeps <see cref="IdeIntegration.ActiveSessionId"/> in step with the routed
/// chat scope and carries the IDE's <c>open-selection</c> command back into the
/// session. Renders only a short-lived notice toast.
/// </summary>
public class IdeBridgeHost : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState App { get; set; } = default!;
    [Inject] private IdeIntegration Ide { get; set; } = default!;

    /// <summary>
    /// Created once, after the first render, and released in DisposeAsync; it stays null if no
    /// render ever completed.
    /// </summary>
    private DotNetObjectReference<IdeBridgeHost>? _self;
    /// <summary>
    /// The toast on screen; null renders nothing at all.
    /// </summary>
    private IdeNotice? _notice;
    private bool _disposed;

    protected override void OnInitialized()
    {
        Ide.AttachSessionOwner(App);
        // Seeds the id from the current URL, because LocationChanged only fires on later
        // navigations.
        Ide.ActiveSessionId = AppNavigation.SessionIdFrom(Nav.ToBaseRelativePath(Nav.Uri));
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

        _self = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("milevan.registerFileReferences", _self);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException)
        {
            // No JS interop available — linkification simply stays off.
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) =>
        Ide.ActiveSessionId = AppNavigation.SessionIdFrom(Nav.ToBaseRelativePath(e.Location));

    /// <summary>
    /// Navigates only when the selection targets a different session; the LocationChanged that
    /// follows then updates ActiveSessionId.
    /// </summary>
    private void OnSelectionRouted(string sessionId) => InvokeAsync(() =>
    {
        if (_disposed)
        {
            return;
        }

        if (!string.Equals(Ide.ActiveSessionId, sessionId, StringComparison.Ordinal))
        {
            Nav.NavigateTo(AppNavigation.SessionUrl(sessionId));
        }
    });

    /// <summary>
    /// A new notice replaces whatever toast is showing rather than queueing behind it.
    /// </summary>
    private void OnNotice(string text, bool ok) => InvokeAsync(async () =>
    {
        if (_disposed)
        {
            return;
        }

        var notice = new IdeNotice(text, ok);
        _notice = notice;
        StateHasChanged();
        await Task.Delay(6000);
        // The reference check stops an older timer from clearing a newer notice: notice A at 0s
        // and notice B at 4s means A's timer at 6s finds B and leaves it, and B clears at 10s.
        if (!_disposed && ReferenceEquals(_notice, notice))
        {
            _notice = null;
            StateHasChanged();
        }
    });

    /// <summary>JS callback: a file reference like <c>main.ts:42</c> was clicked in the chat.</summary>
    [JSInvokable]
    public async Task OpenFileReference(string text)
    {
        if (!FileReferenceParser.TryParse(text, out var target))
        {
            return;
        }

        // The id is captured before any await so the later check can tell whether the user moved
        // to another session meanwhile.
        var sessionId = Ide.ActiveSessionId;
        if (sessionId is not null)
        {
            // The chat stream has the session's workspace; a missing runner
            // means the session isn't open in the app, so there's nothing
            // trustworthy to resolve files against.
            var runner = App.TryGetRunner(sessionId);
            if (runner is null)
            {
                OnNotice("Open the session before opening its files.", false);
                return;
            }

            try
            {
                // Resolution runs on a thread-pool thread, off the component's dispatcher.
                var workspace = (await Task.Run(
                    () => runner.ResolveWorkspaceFilesAsync(CancellationToken.None))).Workspace;
                // If the component was disposed, the route changed, or the session's runner was
                // replaced while resolving, the result is dropped without a notice.
                if (_disposed || sessionId != Ide.ActiveSessionId || runner != App.TryGetRunner(sessionId))
                {
                    return;
                }

                if (workspace is null)
                {
                    OnNotice("The session's working folder is unavailable.", false);
                    return;
                }

                if (!await Ide.OpenAsync(target, workspace.FullRoot))
                {
                    return;
                }
            }
            catch (ObjectDisposedException)
            {
                // The session runner existed at dispatch but proved disposed by
                // the time the resolver ran. No trustworthy path — same as above.
                OnNotice("Open the session before opening its files.", false);
                return;
            }

            return;
        }

        // With no active session id, references resolve against the repository root, and a failed
        // open shows nothing here.
        await Ide.OpenAsync(target, App.RepositoryRoot);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so callbacks already queued through InvokeAsync return early.
        _disposed = true;
        Nav.LocationChanged -= OnLocationChanged;
        Ide.SelectionRouted -= OnSelectionRouted;
        Ide.Notice -= OnNotice;
        try
        {
            await JS.InvokeVoidAsync("milevan.unregisterFileReferences");
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or JSDisconnectedException
                                     or TaskCanceledException)
        {
            // WebView already gone.
        }

        // Released only after the script has been asked to unregister.
        _self?.Dispose();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var notice = _notice;
        if (notice is not null)
        {
            __builder.OpenElement(0, "div");
            // Only successful notices get the ok modifier class; failures keep the plain toast
            // style.
            __builder.AddAttribute(1, "class", "sc-toast " + (notice.Ok ? "sc-toast--ok" : ""));
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "span");
            __builder.AddAttribute(4, "class", "sc-toast__text");
            __builder.AddContent(5, notice.Text);
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\n        ");
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "type", "button");
            __builder.AddAttribute(9, "class", "sc-btn sc-btn--ghost sc-btn--sm");
            __builder.AddAttribute(10, "aria-label", "Dismiss");
            // Clearing the notice through an EventCallback re-renders the component, and any
            // pending timer then finds a different _notice and does nothing.
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _notice = null));
            __builder.AddMarkupContent(12, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    private sealed record IdeNotice(string Text, bool Ok);
}

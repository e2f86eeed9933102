/*
 * Renders the application shell and keeps it in step with the shared app state. On init it
 * subscribes to state and preference change events. On first render it creates a .NET object
 * reference so JavaScript can call OnShortcut and OnUserActivity, applies theme and zoom, and
 * tries to reopen the last workspace. State changes rerender unless the component is disposed, and
 * preference changes reapply appearance. Dispose unsubscribes both events, asks JavaScript to
 * unregister its handlers, and releases the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;

namespace MileVan.App.Components.Layout;

/// <summary>
/// Application shell: the sidebar beside the main view, a dismissable error toast,
/// and the IDE bridge and update banner hosts.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Created on first render and passed to JavaScript as the callback target for the JSInvokable
    /// methods; released in Dispose.
    /// </summary>
    private DotNetObjectReference<MainLayout>? _self;
    /// <summary>
    /// Set by Dispose so callbacks already queued through InvokeAsync skip rendering and interop
    /// after teardown.
    /// </summary>
    private bool _disposed;

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        State.Preferences.Changed += OnPreferencesChanged;
    }
    /// <summary>
    /// Events may be raised off the renderer's synchronization context, so the rerender is
    /// marshalled through InvokeAsync; the task is discarded so the raiser never waits on
    /// rendering.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(() => { if (!_disposed) StateHasChanged(); });
    private void OnPreferencesChanged() => _ = InvokeAsync(ApplyAppearanceAsync);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration and workspace restore run once, after the first render, when JS interop is
        // available.
        if (!firstRender)
        {
            return;
        }
        _self = DotNetObjectReference.Create(this);
        await ApplyAppearanceAsync();
        await JS.InvokeVoidAsync("milevan.registerShortcuts", _self);
        // Activity registration failures are swallowed so workspace restore still runs; a failure
        // registering shortcuts above is not caught and ends this method early.
        try { await JS.InvokeVoidAsync("milevan.registerActivity", _self); }
        catch (Exception ex) when (ex is JSException or InvalidOperationException) { /* best effort */ }
        await RestoreLastWorkspaceAsync();
    }

    private async Task ApplyAppearanceAsync()
    {
        if (_disposed) return;
        AppPreferences prefs = State.Preferences.Current;
        // The native theme is set before the JS calls, so it still applies when interop fails.
        DesktopPlatform.SetTheme(prefs.Theme);
        try
        {
            await JS.InvokeVoidAsync("milevan.setTheme", prefs.Theme);
            await JS.InvokeVoidAsync("milevan.zoom", prefs.Zoom);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException) { /* best effort */ }
    }

    /// <summary>
    /// Drops the query and fragment, then outer slashes: "/?x=1" gives "", and "sessions/abc#top"
    /// gives "sessions/abc".
    /// </summary>
    private static string RelativePath(string uri) => uri.Split('?', '#')[0].Trim('/');

    /// <summary>
    /// Desktop boot restores the user's workspace and lands where they left off (the
    /// last repo, and that repo's remembered session). Only at the root route — a
    /// deep-link or reload to another view stays put, and a failed open falls back to
    /// the empty home controls.
    /// </summary>
    private async Task RestoreLastWorkspaceAsync()
    {
        // Nothing to restore when a workspace is already open or an open is in progress.
        if (State.Workspace is not null || State.IsOpeningWorkspace)
        {
            return;
        }
        AppPreferences prefs = State.Preferences.Current;
        string? root = prefs.LastRepositoryRoot;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return;
        }
        // An empty relative path means the root route; it is read before opening, so it reflects
        // where the app booted.
        bool atHome = RelativePath(Nav.ToBaseRelativePath(Nav.Uri)).Length == 0;
        // The workspace opens on any route; only the session redirect needs the root route, and a
        // failed open returns before that check matters.
        if (!await State.OpenWorkspaceAsync(root) || !atHome)
        {
            return;
        }
        // Only resume the session recorded FOR this repository; a stored id belongs to one repo.
        string? sessionId = prefs.LastSessionId;
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        WorkspaceSessionInfo? last = await State.Sessions.GetAsync(sessionId);
        // Paths compare case-insensitively and without trailing separators, so "C:\Repo\" matches
        // "c:\repo"; a missing session or one from another repository leaves the user at home.
        if (last is not null &&
            string.Equals(last.RepositoryRoot.TrimEnd('\\', '/'), State.RepositoryRoot?.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
        {
            Nav.NavigateTo(AppNavigation.SessionUrl(last.Id));
        }
    }

    /// <summary>Global shortcuts: ctrl/cmd+N new session, ctrl/cmd+, settings.</summary>
    [JSInvokable]
    public Task OnShortcut(string action) => InvokeAsync(async () =>
    {
        // Unrecognised actions do nothing, and "new-session" is ignored while no workspace is
        // open.
        if (action == "settings")
        {
            Nav.NavigateTo("/settings");
        }
        else if (action == "new-session" && State.Workspace is not null)
        {
            WorkspaceSessionInfo session = await State.NewSessionAsync();
            Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
        }
    });

    /// <summary>User pointer/key activity (desktop idle detection).</summary>
    [JSInvokable]
    public void OnUserActivity() => State.ReportUserActivity();

    public void Dispose()
    {
        _disposed = true;
        State.Changed -= OnChanged;
        State.Preferences.Changed -= OnPreferencesChanged;
        // The task is discarded, so only exceptions thrown synchronously by the call reach this
        // catch.
        try { _ = JS.InvokeVoidAsync("milevan.unregisterShortcuts"); }
        catch
        {
            // Circuit already disconnected.
        }
        try { _ = JS.InvokeVoidAsync("milevan.unregisterActivity"); }
        catch
        {
            // Circuit already disconnected.
        }
        // Null when the component is disposed before its first render finished.
        _self?.Dispose();
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position so rendering diffs can match nodes across
    /// renders; new nodes need unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-shell");
        builder.OpenComponent<Sidebar>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n    ");
        builder.OpenElement(4, "main");
        builder.AddAttribute(5, "class", "sc-main");
        builder.AddContent(6, Body);
        builder.CloseElement();
        builder.CloseElement();

        // The toast is rendered only while LastError is non-empty; its dismiss button calls
        // State.ClearError, and a later render drops the toast once the error is empty.
        string? error = State.LastError;
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sc-toast");
            builder.AddAttribute(9, "role", "alert");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "sc-toast__text");
            builder.AddContent(12, error);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n        ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "sc-btn sc-btn--ghost sc-btn--sm");
            builder.AddAttribute(17, "aria-label", "Dismiss");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.ClearError));
            builder.AddMarkupContent(19, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The IDE bridge and update banner hosts are always rendered, outside the shell element.
        builder.OpenComponent<IdeBridgeHost>(20);
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\n");
        builder.OpenComponent<AppUpdateBanner>(22);
        builder.CloseComponent();
    }
}

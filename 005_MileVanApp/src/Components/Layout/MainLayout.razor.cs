/*
 * Keeps the sidebar session tree's expand and fold state, and connects the main layout to app
 * state and browser script. SidebarSessionTree.Rows walks from the selected session up through its
 * parents and expands each ancestor unless the user folded it. Toggle records those user folds,
 * which last until the selection changes. MainLayout subscribes to state and preference events on
 * init and re-renders or re-applies theme and zoom when they fire. After the first render it
 * registers script callbacks for shortcuts and activity, then reopens the last repository; Dispose
 * undoes the subscriptions and registrations.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MileVan.App.Services;

namespace MileVan.App.Components.Layout;

public sealed class SidebarSessionTree
{
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _foldedByUser = new(StringComparer.Ordinal);
    private string? _selection;

    /// <summary>Returns the flattened rows, expanding the selected session's ancestors unless the user folded them.</summary>
    public IReadOnlyList<MileVan.Hosting.SessionTreeRow> Rows(
        IReadOnlyList<MileVan.Hosting.WorkspaceSessionInfo> sessions, string? selectedId)
    {
        // Duplicate session Ids make ToDictionary throw.
        var byId = sessions.ToDictionary(s => s.Id, StringComparer.Ordinal);
        var ancestry = new HashSet<string>(StringComparer.Ordinal);
        // Two null selections count as equal, so deselecting twice is not a change.
        var userChangedSelection = !string.Equals(_selection, selectedId);
        var current = selectedId;
        // ancestry.Add ends the walk on a parent cycle: with A's parent B and B's parent A, the
        // walk visits A and B, then Add fails on A.
        while (current is not null && ancestry.Add(current) &&
               byId.TryGetValue(current, out var session))
        {
            current = session.ParentSessionId;
            if (current is null) break;
            // User folds on the new selection's path are cleared only when the selection moved, so
            // re-rendering the same selection keeps them.
            if (userChangedSelection) _foldedByUser.Remove(current);
            if (!_foldedByUser.Contains(current)) _expanded.Add(current);
        }
        _selection = selectedId;
        // The predicate is true for any id absent from _expanded.
        return MileVan.Hosting.SessionTree.Flatten(
            sessions, id => !_expanded.Contains(id));
    }

    public void Toggle(string id)
    {
        // Folding an expanded row marks it as user-folded; expanding clears that mark.
        if (_expanded.Remove(id)) _foldedByUser.Add(id);
        else { _expanded.Add(id); _foldedByUser.Remove(id); }
    }
}

public partial class MainLayout : IDisposable
{
    [Inject] private AppState State { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    private DotNetObjectReference<MainLayout>? _self;
    private bool _disposed;

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        State.Preferences.Changed += OnPreferencesChanged;
    }

    private void OnChanged()
    {
        // Checks _disposed inside the dispatched callback, because Dispose can run between the
        // event and the dispatch.
        _ = InvokeAsync(() => { if (!_disposed) StateHasChanged(); });
    }

    private void OnPreferencesChanged() => _ = InvokeAsync(ApplyAppearanceAsync);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Script calls run once, after the first render, when JS interop can be used.
        if (!firstRender) return;
        _self = DotNetObjectReference.Create(this);
        await ApplyAppearanceAsync();
        await JS.InvokeVoidAsync("milevan.registerShortcuts", _self);
        // Activity registration failures are swallowed, while a failure to register shortcuts
        // propagates and skips the workspace restore.
        try { await JS.InvokeVoidAsync("milevan.registerActivity", _self); }
        catch (Exception ex) when (ex is JSException or InvalidOperationException) { }
        await RestoreLastWorkspaceAsync();
    }

    private async Task ApplyAppearanceAsync()
    {
        if (_disposed) return;
        var prefs = State.Preferences.Current;
        DesktopPlatform.SetTheme(prefs.Theme);
        try
        {
            await JS.InvokeVoidAsync("milevan.setTheme", prefs.Theme);
            await JS.InvokeVoidAsync("milevan.zoom", prefs.Zoom);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException) { }
    }

    private async Task RestoreLastWorkspaceAsync()
    {
        // Does nothing if a workspace is already open or still opening.
        if (State.Workspace is not null || State.IsOpeningWorkspace) return;
        var root = State.Preferences.Current.LastRepositoryRoot;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        await State.OpenWorkspaceAsync(root);
    }

    [JSInvokable]
    public Task OnShortcut(string action) => InvokeAsync(async () =>
    {
        if (action == "settings") { Nav.NavigateTo("/settings"); return; }
        if (action != "new-session") return;
        // Without a project, a session is created and opened directly instead of going to the
        // new-task page.
        if (State.HasProject) Nav.NavigateTo("/new-task");
        else { var s = await State.NewSessionAsync(CancellationToken.None); Nav.NavigateTo(AppNavigation.SessionUrl(s.Id)); }
    });

    [JSInvokable] public void OnUserActivity() => State.ReportUserActivity();

    public void Dispose()
    {
        _disposed = true;
        State.Changed -= OnChanged;
        State.Preferences.Changed -= OnPreferencesChanged;
        // Unregistration is fire-and-forget; only synchronous throws are caught.
        try { JS.InvokeVoidAsync("milevan.unregisterShortcuts"); } catch { }
        try { JS.InvokeVoidAsync("milevan.unregisterActivity"); } catch { }
        _self?.Dispose();
    }
}

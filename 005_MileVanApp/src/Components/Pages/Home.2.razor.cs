/*
 * Shows the recent repositories that still exist on disk and the sessions of the current
 * repository, and reloads them whenever the app state raises Changed. Loading runs in the
 * background, then stores the results and re-renders. An atomic flag drops any reload that starts
 * while another is still running. The subscription made at startup is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Pages;

[Route("/")]
public partial class Home : IDisposable
{
    /// <summary>
    /// 0 means idle and 1 means loading; a reload that overlaps a running one is skipped, not
    /// queued.
    /// </summary>
    private int _loading;
    private List<string> _recent = [];
    private List<WorkspaceSessionInfo> _sessions = [];
    /// <summary>
    /// Uses the saved preference first, then the workspace default, then the first lane; null if
    /// none exists.
    /// </summary>
    private string? DefaultLaneName =>
        State.Preferences.Current.DefaultLane
        ?? State.Workspace?.LaneOptions.DefaultLane
        ?? State.Workspace?.Lanes.FirstOrDefault()?.Name;

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private RepositoryOpener Opener { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Changed may fire off the UI thread, so the reload is moved onto the component's dispatcher.
    /// </summary>
    private void OnChanged() => InvokeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        if (Interlocked.Exchange(ref _loading, 1) == 1)
            return;
        try
        {
            // Read once, so the listed sessions match this root even if it changes mid-load.
            string? root = State.RepositoryRoot;
            (List<string> recent, List<WorkspaceSessionInfo> sessions) = await Task.Run(async () =>
            {
                IReadOnlyList<string> paths = await State.Sessions.RecentRepositoriesAsync();
                List<string> existing = paths.Where(Directory.Exists).ToList();
                List<WorkspaceSessionInfo> list = root is null
                    ? new()
                    : (await State.Sessions.ListAsync(root)).ToList();
                return (existing, list);
            });
            _recent = recent;
            _sessions = sessions;
            StateHasChanged();
        }
        finally
        {
            // Reset in finally so a failed load does not block later reloads.
            Interlocked.Exchange(ref _loading, 0);
        }
    }

    private Task OpenAsync() => Opener.PickAndOpenAsync();
    private Task OpenRecentAsync(string path) => Opener.OpenAsync(path);

    private async Task NewSessionAsync()
    {
        WorkspaceSessionInfo session = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    }

    /// <summary>
    /// Stops the app state from calling into a disposed component.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}

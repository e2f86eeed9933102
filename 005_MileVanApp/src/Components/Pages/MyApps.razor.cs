/*
 * Backs a Blazor page that lists managed apps and project folders and lets the user create, add,
 * open, run, stop and remove them, and browse an app's files. Most user actions go through
 * PerformAsync, which blocks reentry while busy, turns exceptions into an error message, then
 * reloads the library and rerenders. LoadAsync does the blocking library and disk reads with
 * Task.Run and assigns the results afterwards. Each parameter change reloads, reselects the app
 * named by AppId and resets the file browser. The runtime Changed event is subscribed in
 * OnInitialized and removed in Dispose, and _disposed stops late callbacks from touching the page.
 */
namespace MileVan.App.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;

[Route("/")]
[Route("/apps")]
[Route("/apps/{AppId}")]
public partial class MyApps : IDisposable
{
    /// <summary>
    /// Ids of library apps whose Root folder currently exists on disk, rebuilt by every LoadAsync;
    /// _projectAvailable holds the same for project roots.
    /// </summary>
    private HashSet<string> _available = [];
    private CodingAppLibrary? _library;
    private string _progress = "";
    private CodingModelChoice? _buildSelection;
    private CodingAppProject? _selected;
    private string _name = "";
    private string _description = "";
    private string _search = "";
    /// <summary>
    /// App and serialized launch plan waiting for user confirmation after the run permission
    /// answered Ask; ApproveRunAsync consumes them.
    /// </summary>
    private CodingAppProject? _approval;
    private string? _approvalPlan;
    private bool _create;
    private bool _busy;
    private bool _disposed;
    private bool _loadFailed;
    private string? _error;
    /// <summary>
    /// Relative path of the folder shown in the file browser, where "." is the app root.
    /// </summary>
    private string _directory = ".";
    private IReadOnlyList<CodingAppFile> _files = [];
    private string? _file;
    private string? _fileText;
    private IReadOnlyList<CodingProjectFolder> _projects = [];
    private HashSet<string> _projectAvailable = [];

    [Parameter]
    public string? AppId { get; set; }
    [Inject]
    private AppState State { get; set; } = default!;
    [Inject]
    private IdeIntegration Ide { get; set; } = default!;
    [Inject]
    private NavigationManager Nav { get; set; } = default!;
    [Inject]
    private IFolderPickerService Picker { get; set; } = default!;
    [Inject]
    private MyAppsService Apps { get; set; } = default!;
    private IReadOnlyList<string> AskExamples() =>
    [
        "Build a small to-do app",
        "Explain this folder's code",
        State.Preferences.Current.Theme == "dark" ? "Use light mode" : "Use dark mode",
    ];
    private bool Matches(string name, string detail) => string.IsNullOrWhiteSpace(_search) ||
        name.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
        detail.Contains(_search, StringComparison.OrdinalIgnoreCase);
    private IEnumerable<CodingProjectFolder> FilteredProjects =>
        _projects.Where(p => Matches(p.Name, p.Root));
    /// <summary>
    /// Only ManagedApp entries are shown, and the detail searched joins description and root with a
    /// space, so typing part of a path also matches; results sort by name ignoring case.
    /// </summary>
    private IEnumerable<CodingAppProject> FilteredApps =>
        (_library?.Apps ?? []).Where(a => a.Kind == CodingProjectKind.ManagedApp && Matches(a.Name, a.Description + " " + a.Root))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Escaping keeps the id in one route segment, so an id "a/b" becomes "/apps/a%2Fb".
    /// </summary>
    private static string AppUrl(string id) => "/apps/" + Uri.EscapeDataString(id);

    protected override void OnInitialized() => Apps.Runtime.Changed += OnRuntimeChanged;

    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
        // With no AppId in the route, nothing is selected and no error is raised.
        _selected = _library?.Apps.FirstOrDefault(a => a.Id == AppId);
        if (AppId is not null && _selected is null) _error = "This app or project is no longer in your library.";
        // The browser is reset before loading so a listing or open file from the previously
        // selected app is not shown for the new one.
        _directory = ".";
        _files = [];
        _file = null;
        _fileText = null;
        if (_selected is not null) await LoadFilesAsync(".");
    }

    /// <summary>
    /// Changed can fire outside the renderer's context, so InvokeAsync marshals the rerender, and
    /// the disposed check skips pages already torn down.
    /// </summary>
    private void OnRuntimeChanged() => InvokeAsync(() =>
    {
        if (!_disposed) StateHasChanged();
    });

    private async Task LoadAsync()
    {
        try
        {
            // Everything is read inside one Task.Run and returned as a tuple, so the fields below
            // are assigned together after the await on the component's context.
            var result = await Task.Run(async () =>
            {
                var library = Apps.Library.Read();
                var repositories = await State.Sessions.RecentRepositoriesAsync();
                // The repository currently open in the app state is added to the recent list so it
                // appears even if not yet recent.
                if (State.HasProject && State.RepositoryRoot is { } current) repositories = [.. repositories, current];
                var projects = CodingProjectFolders.List(library, repositories, [
                    State.Paths.WorktreesDirectory,
                    State.Paths.ChatWorkspaceDirectory]);
                return (library,
                    projects,
                    library.Apps.Where(a => Directory.Exists(a.Root)).Select(a => a.Id).ToHashSet(),
                    projects.Where(p => Directory.Exists(p.Root)).Select(p => p.Root).ToHashSet());
            });
            _library = result.library;
            _projects = result.projects;
            _available = result.Item3;
            _projectAvailable = result.Item4;
            _loadFailed = false;
        }
        catch (Exception ex)
        {
            // On failure the earlier _library and _projects stay in place, so the page keeps
            // showing the last good data alongside the error.
            _loadFailed = true;
            _error = "Your apps and projects could not be read. Your project files have been kept. " + ex.Message;
        }
    }

    private async Task PerformAsync(string progress, Func<Task> action)
    {
        // A second action started while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        _error = null;
        _progress = progress;
        try { await action(); }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            // Runs even after an exception or a navigation, so the page reloads its lists whenever
            // it is still alive.
            _busy = false;
            if (!_disposed)
            {
                await LoadAsync();
                StateHasChanged();
            }
        }
    }

    private void ShowCreate()
    {
        // The model choice is cleared only when the form opens fresh; showing an already open form
        // keeps it.
        if (!_create) _buildSelection = null;
        _create = true;
        _error = null;
    }

    private Task ChooseFolderAsync() => PerformAsync("Choosing your apps folder…", async () =>
    {
        // The current folder is both the picker's start folder and the expected previous value
        // handed to SetFolder.
        var expected = _library?.AppsFolder;
        var chosen = await Picker.PickFolderAsync(new FolderPickerRequest("Choose your apps folder", expected));
        if (chosen is not null)
            await Task.Run(() => Apps.Library.SetFolder(chosen, expected));
    });

    private Task AddAsync() => PerformAsync("Adding your project…", async () =>
    {
        var chosen = await Picker.PickFolderAsync(new FolderPickerRequest("Add an existing project folder", _library?.AppsFolder));
        if (chosen is null) return;
        var app = await Task.Run(() => Apps.Library.Add(chosen));
        Nav.NavigateTo(AppUrl(app.Id));
    });

    private Task CreateAsync() => PerformAsync("Creating your project and opening chat…", async () =>
    {
        // Throwing here puts the message into _error through PerformAsync while _name and
        // _description stay filled in.
        var folder = _library?.AppsFolder ?? throw new InvalidOperationException(
            "Choose your apps folder first. Your description has been kept.");
        var session = await Apps.CreateAsync(_name, _description, folder, _buildSelection);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    private Task WorkAsync(string id, bool newChat = false) => PerformAsync("Opening your chat…", async () =>
    {
        var session = await Apps.WorkAsync(id, newSession: newChat);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    private Task OpenProjectAsync(CodingProjectFolder project) => PerformAsync("Opening your project…", async () =>
    {
        // Opening a listed folder first adds it to the library, giving it an app id that the chat
        // session can use.
        var app = await Task.Run(() => Apps.Library.Add(project.Root));
        var session = await Apps.WorkAsync(app.Id);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    private Task ProjectDetailsAsync(CodingProjectFolder project) =>
        PerformAsync("Opening project files…", async () =>
        {
            var app = await Task.Run(() => Apps.Library.Add(project.Root));
            Nav.NavigateTo(AppUrl(app.Id));
        });

    private Task SetupAsync(string id) => PerformAsync("Opening launch setup in chat…", async () =>
    {
        var session = await Apps.WorkAsync(id, CodingAppPrompts.SetupRun, true);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    private Task RunAsync(string id) => PerformAsync("Starting your app…", async () =>
    {
        var app = await Task.Run(() => Apps.Library.Get(id));
        CodingAppLaunchPlan? plan;
        // A launch file that fails JSON or data checks is treated like a missing one and sends the
        // user to the setup chat; other exceptions reach PerformAsync.
        try { plan = await Task.Run(() => CodingAppLaunchFile.Read(app.Root)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException) { plan = null; }
        if (plan is null)
        {
            var session = await Apps.WorkAsync(id, CodingAppPrompts.SetupRun, newSession: true);
            Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
            return;
        }
        // When the verdict is Ask the run stops here and waits for ApproveRunAsync; any other
        // verdict starts the app at once.
        if ((await Task.Run(Apps.RunPermission)).Verdict == CodingPermissionVerdict.Ask)
        {
            _approval = app;
            _approvalPlan = System.Text.Json.JsonSerializer.Serialize(plan, CodingAppLaunchFile.Json);
            return;
        }
        await Apps.RunAsync(id);
    });

    private Task ApproveRunAsync() => PerformAsync("Starting your app…", async () =>
    {
        var app = _approval ?? throw new InvalidOperationException("Choose an app first.");
        var plan = _approvalPlan;
        // The pending approval is cleared before starting, so a failed run does not leave the
        // confirmation open.
        _approval = null;
        await Apps.RunAsync(app.Id, plan);
    });

    /// <summary>
    /// Stopping skips PerformAsync, so it ignores the busy flag and does not reload the library.
    /// </summary>
    private async Task StopAsync(string id)
    {
        try { await Apps.Runtime.StopAsync(id); }
        catch (Exception ex) { _error = ex.Message; }
    }

    private Task OpenPreviewAsync(string url) => PerformAsync("Opening your app…", () =>
        MyAppsService.OpenPreviewAsync(url));

    private Task RemoveAsync(string id) => PerformAsync("Removing the library entry…", async () =>
    {
        await Apps.RemoveAsync(id);
        Nav.NavigateTo("/apps");
    });

    /// <summary>
    /// The root listing is fetched lazily the first time the files section opens with nothing
    /// loaded.
    /// </summary>
    private async Task FilesToggled(EventArgs _) { if (_files.Count == 0 && _selected is not null) await LoadFilesAsync("."); }

    private async Task LoadFilesAsync(string relative)
    {
        try
        {
            var selected = _selected;
            if (selected is null) return;
            var files = await Task.Run(() => CodingAppFiles.List(selected.Root, relative));
            // Results are discarded if the user switched apps or left the page while the listing
            // was read.
            if (_selected?.Id != selected.Id || _disposed) return;
            _files = files;
            _directory = relative;
            _file = null;
            _fileText = null;
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private Task UpAsync()
    {
        // "src/lib" goes up to "src", while "src" yields an empty parent and falls back to ".", as
        // does a null parent.
        var parent = Path.GetDirectoryName(_directory);
        return LoadFilesAsync(parent is { Length: > 0 } ? parent : ".");
    }

    private async Task FileAsync(CodingAppFile file)
    {
        var selected = _selected;
        if (selected is null) return;
        // Directory entries navigate into the folder instead of being read as text.
        if (file.IsDirectory) { await LoadFilesAsync(file.RelativePath); return; }
        try
        {
            var text = await Task.Run(() => CodingAppFiles.Read(selected.Root, file.RelativePath));
            // Same stale check as in LoadFilesAsync, so text from a previous app is not shown.
            if (_selected?.Id != selected.Id || _disposed) return;
            _fileText = text;
            _file = file.RelativePath;
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private async Task OpenEditorAsync(string path)
    {
        // Does nothing with no app selected; the app root goes with the path as the editor's
        // context.
        if (_selected is not null) await Ide.OpenAsync(new EditorTarget(path), _selected.Root);
    }

    public void Dispose()
    {
        // The flag is set before unsubscribing so callbacks already queued see the page as gone.
        _disposed = true;
        Apps.Runtime.Changed -= OnRuntimeChanged;
    }
}

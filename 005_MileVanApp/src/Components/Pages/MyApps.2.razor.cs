/*
 * Routable Blazor page that lists the user's app library, shows one app's detail with a file
 * browser, and sends create, work, run, stop and remove requests to an injected apps service. Each
 * parameter change reloads the library on a worker thread and picks the selected app by route id.
 * Most user actions run through PerformAsync, which lets only one run at a time, turns exceptions
 * into an on-page error and reloads the library afterwards. Runtime change events trigger
 * re-renders, and Dispose unsubscribes and sets a flag that async continuations check before
 * touching state. Running an app reads its launch file first, then either opens a setup chat, asks
 * for approval in a dialog, or starts it directly.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Pages;

/// <summary>
/// Both routes map to this one component; with no AppId the selection stays null and the library
/// grid is rendered instead of the detail card.
/// </summary>
[Route("/apps")]
[Route("/apps/{AppId}")]
public class MyApps : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared by exact string equality with each app's Id; when it is set but matches nothing, an
    /// error is shown and the grid is rendered.
    /// </summary>
    [Parameter] public string? AppId { get; set; }

    /// <summary>
    /// Injected properties are assigned by the framework before OnInitialized runs, so the
    /// null-forgiving initializers are never observed.
    /// </summary>
    [Inject] private IdeIntegration Ide { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IFolderPickerService Picker { get; set; } = null!;
    [Inject] private MyAppsService Apps { get; set; } = null!;

    /// <summary>
    /// Stays null until the first successful read, and keeps its previous value if a later read
    /// fails; while null the page shows either a loading line or a reload button.
    /// </summary>
    private CodingAppLibrary? _library;
    /// <summary>
    /// Ids of apps whose Root folder existed at the last load; tiles for other apps show "Folder
    /// missing" instead of their run state.
    /// </summary>
    private HashSet<string> _available = new();
    /// <summary>
    /// Model chosen in the create form's picker; passed to CreateAsync as is, so it may be null
    /// when nothing was picked.
    /// </summary>
    private CodingModelChoice? _buildSelection;
    private CodingAppProject? _selected;
    /// <summary>
    /// A pending launch that needs the user's consent; while non-null the approval dialog is drawn
    /// on top of the page.
    /// </summary>
    private CodingAppProject? _approval;
    /// <summary>
    /// JSON text of the launch plan, shown in the dialog and later handed to RunAsync, so what the
    /// user approves is exactly what runs.
    /// </summary>
    private string? _approvalPlan;
    /// <summary>
    /// _busy gates PerformAsync against overlapping actions, _disposed stops async continuations
    /// from rendering after the page is gone, and _loadFailed chooses the reload button over the
    /// loading text.
    /// </summary>
    private bool _create, _busy, _disposed, _loadFailed;
    private string _progress = "", _name = "", _description = "", _search = "";
    /// <summary>
    /// Relative path and text of the previewed file; both are null when no preview is open.
    /// </summary>
    private string? _error, _file, _fileText;
    /// <summary>
    /// Relative path of the folder being listed; "." is the project root and hides the Up button.
    /// </summary>
    private string _directory = ".";
    private IReadOnlyList<CodingAppFile> _files = Array.Empty<CodingAppFile>();

    /// <summary>
    /// Recomputed on every access: a blank or whitespace search matches everything, otherwise a
    /// case-insensitive substring of the name or the description must match, and results sort by
    /// name ignoring case. For example "gar" matches an app named "Garden planner".
    /// </summary>
    private IEnumerable<CodingAppProject> FilteredApps =>
        (_library?.Apps ?? Array.Empty<CodingAppProject>()).Where(a =>
            string.IsNullOrWhiteSpace(_search) ||
            a.Name.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
            a.Description.Contains(_search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Escaping keeps the id in one route segment, so "my app" becomes "/apps/my%20app" and a slash
    /// in an id cannot add a path level.
    /// </summary>
    private static string AppUrl(string id) => "/apps/" + Uri.EscapeDataString(id);

    /// <summary>
    /// Paired with the unsubscribe in Dispose; without it the service would keep calling into a
    /// disposed page.
    /// </summary>
    protected override void OnInitialized() => Apps.Runtime.Changed += OnRuntimeChanged;

    /// <summary>
    /// Runs again on every navigation between the list and a detail route, so the library is
    /// re-read and a removed app is noticed.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
        // The lookup comes after the reload so it sees the current library rather than the one
        // from the previous visit.
        _selected = _library?.Apps.FirstOrDefault(a => a.Id == AppId);
        if (AppId != null && _selected == null) _error = "This app is no longer in your library.";

        // The browser is reset before listing so the previous app's folder, files and preview
        // never show under a newly selected app.
        _directory = ".";
        _files = Array.Empty<CodingAppFile>();
        _file = _fileText = null;
        if (_selected != null)
            await LoadFilesAsync(".");
    }

    /// <summary>
    /// The change event can fire off the renderer's thread; InvokeAsync moves the re-render onto
    /// it, and the returned task is discarded on purpose.
    /// </summary>
    private void OnRuntimeChanged() => _ = InvokeAsync(() =>
    {
        if (!_disposed) StateHasChanged();
    });

    /// <summary>
    /// Reading the library and checking each root folder happen on the thread pool so blocking file
    /// I/O does not hold up rendering; both results are assigned together so the list and its
    /// availability always come from the same read. It is also the handler of the reload button.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var (library, availability) = await Task.Run(() =>
            {
                var current = Apps.Library.Read();
                return (current, current.Apps.Where(a => Directory.Exists(a.Root)).Select(a => a.Id).ToHashSet());
            });
            _library = library;
            _available = availability;
            // A successful read clears the failure flag so the reload button goes away.
            _loadFailed = false;
        }
        catch (Exception error)
        {
            _loadFailed = true;
            // On failure _library is left untouched, so a page that had already loaded keeps
            // showing the older list alongside this message.
            _error = "Your app library could not be read. Your project files have been kept. " + error.Message;
        }
    }

    /// <summary>
    /// A second action started while one is running is dropped without any message. The error is
    /// cleared up front, a thrown exception's message becomes the page error, and the finally block
    /// always clears _busy and, unless the page was disposed, reloads the library so the result of
    /// the action shows.
    /// </summary>
    private async Task PerformAsync(string progress, Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        // Shown beside a spinner; the event pipeline re-renders when the handler first awaits, so
        // the text shows while the action is still running.
        _progress = progress;
        try { await action(); }
        catch (Exception error) { _error = error.Message; }
        finally
        {
            // Cleared before the reload so the render at the end no longer shows the spinner.
            _busy = false;
            if (!_disposed)
            {
                await LoadAsync();
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// The model choice is cleared only when the form was closed, so pressing Create again while it
    /// is open keeps it; the name and description are never cleared here and survive a cancel.
    /// </summary>
    private void ShowCreate()
    {
        if (!_create) _buildSelection = null;
        _create = true;
        _error = null;
    }

    /// <summary>
    /// The current folder is both the picker's starting point and the expected value passed to
    /// SetFolder; a cancelled picker returns null and changes nothing.
    /// </summary>
    private Task ChooseFolderAsync() => PerformAsync("Choosing your apps folder…", async () =>
    {
        var expected = _library?.AppsFolder;
        var chosen = await Picker.PickFolderAsync(new("Choose your apps folder", expected));
        if (chosen != null) await Task.Run(() => Apps.Library.SetFolder(chosen, expected));
    });

    /// <summary>
    /// A cancelled picker returns null and nothing is added; otherwise the page navigates to the
    /// new app's detail route.
    /// </summary>
    private Task AddAsync() => PerformAsync("Adding your app…", async () =>
    {
        var chosen = await Picker.PickFolderAsync(new("Add an existing app", _library?.AppsFolder));
        if (chosen is null) return;
        var added = await Task.Run(() => Apps.Library.Add(chosen));
        Nav.NavigateTo(AppUrl(added.Id));
    });

    private Task CreateAsync() => PerformAsync("Creating your project and opening chat…", async () =>
    {
        // Without an apps folder this throws and PerformAsync shows the message; the typed name
        // and description stay in their fields.
        var parent = _library?.AppsFolder ?? throw new InvalidOperationException("Choose your apps folder first. Your description has been kept.");
        var session = await Apps.CreateAsync(_name, _description, parent, _buildSelection);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    /// <summary>
    /// newChat is true only from the detail card's "New chat" button; the other buttons reuse
    /// whatever chat the service returns.
    /// </summary>
    private Task WorkAsync(string id, bool newChat = false) => PerformAsync("Opening your app's chat…", async () =>
    {
        var session = await Apps.WorkAsync(id, newChat: newChat);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    /// <summary>
    /// Always starts a fresh chat seeded with the setup prompt, whatever launch file exists.
    /// </summary>
    private Task SetupAsync(string id) => PerformAsync("Opening launch setup in chat…", async () =>
    {
        var session = await Apps.WorkAsync(id, CodingAppPrompts.SetupRun, newChat: true);
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    });

    /// <summary>
    /// Picks one of three paths. No launch plan opens a setup chat, a permission verdict of Ask
    /// stores the app and plan for the dialog, and any other verdict starts the app directly
    /// without passing a plan.
    /// </summary>
    private Task RunAsync(string id) => PerformAsync("Starting your app…", async () =>
    {
        var app = await Task.Run(() => Apps.Library.Get(id));
        CodingAppLaunchPlan? plan;
        // A malformed launch file is treated like a missing one and sends the user to setup; other
        // exceptions reach PerformAsync and show as the page error.
        try { plan = await Task.Run(() => CodingAppLaunchFile.Read(app.Root)); }
        catch (Exception error) when (error is JsonException or InvalidDataException) { plan = null; }
        if (plan is null)
        {
            var session = await Apps.WorkAsync(id, CodingAppPrompts.SetupRun, newChat: true);
            Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
        }
        else if ((await Task.Run(Apps.RunPermission)).Verdict == SydeTor.Coding.Permissions.CodingPermissionVerdict.Ask)
        {
            _approval = app;
            // Serialized with the launch file's own JSON options, so the dialog shows the plan in
            // the same form the file uses.
            _approvalPlan = JsonSerializer.Serialize(plan, CodingAppLaunchFile.Json);
        }
        else await Apps.RunAsync(id);
    });

    /// <summary>
    /// The plan is copied to a local and _approval is cleared before the await, so the dialog
    /// closes at once and a second click finds no approval and shows an error instead of launching
    /// twice.
    /// </summary>
    private async Task ApproveRunAsync() =>
        await PerformAsync("Starting your app…", async () =>
        {
            var app = _approval ?? throw new InvalidOperationException("Choose an app first.");
            var plan = _approvalPlan;
            _approval = null;
            await Apps.RunAsync(app.Id, launch: plan);
        });

    /// <summary>
    /// Bypasses PerformAsync, so Stop still works while another action is busy and does not reload
    /// the library; the new status arrives through the runtime change event.
    /// </summary>
    private async Task StopAsync(string id)
    {
        try { await Apps.Runtime.StopAsync(id); }
        catch (Exception error) { _error = error.Message; }
    }

    private Task OpenPreviewAsync(string url) => PerformAsync("Opening your app…", () => MyAppsService.OpenPreviewAsync(url));

    /// <summary>
    /// Returns to the list route afterwards, which re-runs parameter handling and drops the
    /// now-missing selection.
    /// </summary>
    private Task RemoveAsync(string id) => PerformAsync("Removing the library entry…", async () =>
    {
        await Apps.RemoveAsync(id);
        Nav.NavigateTo("/apps");
    });

    /// <summary>
    /// Toggle fires on both open and close; it loads only when nothing is listed yet, so an empty
    /// folder is listed again on every toggle.
    /// </summary>
    private async Task FilesToggled(EventArgs _)
    {
        if (_files.Count == 0 && _selected is not null)
            await LoadFilesAsync(".");
    }

    /// <summary>
    /// The selection is captured before awaiting; if the user switched apps or left the page
    /// meanwhile, the result is dropped so a slow listing for one app cannot overwrite another's.
    /// The directory and preview change only after a successful listing.
    /// </summary>
    private async Task LoadFilesAsync(string relative)
    {
        try
        {
            var selected = _selected;
            if (selected is null) return;
            var result = await Task.Run(() => CodingAppFiles.List(selected.Root, relative));
            if (_selected?.Id != selected.Id || _disposed) return;
            _files = result;
            _directory = relative;
            _file = _fileText = null;
        }
        catch (Exception error) { _error = error.Message; }
    }

    /// <summary>
    /// GetDirectoryName of "src/web" gives "src", and of "src" gives an empty string, which is
    /// mapped back to "." so the root keeps its usual form.
    /// </summary>
    private Task UpAsync()
    {
        var parent = Path.GetDirectoryName(_directory);
        return LoadFilesAsync(string.IsNullOrEmpty(parent) ? "." : parent);
    }

    /// <summary>
    /// Directories navigate instead of previewing. File text is read on a worker thread with the
    /// same stale-selection check as listing, and the path is set only after the text arrives so
    /// the highlight and preview change together.
    /// </summary>
    private async Task FileAsync(CodingAppFile file)
    {
        var selected = _selected;
        if (selected is null) return;
        if (file.IsDirectory) { await LoadFilesAsync(file.RelativePath); return; }
        try
        {
            var text = await Task.Run(() => CodingAppFiles.Read(selected.Root, file.RelativePath));
            if (_selected?.Id != selected.Id || _disposed) return;
            _fileText = text;
            _file = file.RelativePath;
        }
        catch (Exception error) { _error = error.Message; }
    }

    /// <summary>
    /// Does nothing when no app is selected; the app root is passed along with the target path.
    /// </summary>
    private async Task OpenEditorAsync(string path)
    {
        if (_selected is not null)
            await Ide.OpenAsync(new(path), _selected.Root);
    }

    /// <summary>
    /// Setting the flag first lets continuations already in flight see it and skip their renders.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Apps.Runtime.Changed -= OnRuntimeChanged;
    }

    /// <summary>
    /// Render tree built by hand. Each sequence number is a fixed constant for its position, and
    /// the diffing depends on that; numbers inside loops repeat per item. Layout order is the
    /// title, header, error, busy line, then either the load state or the folder card with the
    /// optional create form and the detail or grid, and last the approval dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "My apps - Lanverel Code")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sc-page sc-apps");
        builder.AddAttribute(6, "data-testid", "my-apps");

        RenderHeader(builder);

        if (_error != null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "sc-notice sc-notice--error sc-apps__notice");
            builder.AddAttribute(25, "role", "alert");
            builder.AddContent(26, _error);
            builder.CloseElement();
        }

        if (_busy)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "sc-muted");
            builder.AddAttribute(29, "role", "status");
            builder.AddMarkupContent(30, "<span class=\"sc-spinner\"></span> ");
            builder.AddContent(31, _progress);
            builder.CloseElement();
        }

        // Three states: no library with a failed read offers a reload, no library otherwise is
        // still loading, and a loaded library renders its content.
        if (_library is null)
        {
            if (_loadFailed)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "sc-btn");
                // Calls LoadAsync directly rather than through PerformAsync, so it is not blocked
                // by _busy and shows no spinner.
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                builder.AddContent(36, "Reload app library");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(37, "<p class=\"sc-muted\">Loading your apps…</p>");
            }
        }
        else
        {
            RenderFolder(builder, _library);
            if (_create) RenderCreateForm(builder);

            // Copied to a local so the branch and the detail render work from one value.
            var selected = _selected;
            if (selected is not null) RenderDetail(builder, selected);
            else RenderLibrary(builder, _library);
        }

        // Rendered regardless of the library state, so a pending approval stays visible while the
        // page reloads.
        var approval = _approval;
        if (approval is not null) RenderApproval(builder, approval);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "sc-topbar");
        builder.AddMarkupContent(9, "<div><h1 class=\"sc-topbar__title\">My apps</h1>\n            <p class=\"sc-topbar__copy\">Build, run, and return to your apps. Work on any app in chat.</p></div>\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sc-topbar__actions");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "sc-btn");
        // Both header buttons are available in every state, even before the library has loaded.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        builder.AddMarkupContent(16, "Add an app…");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreate));
        builder.AddContent(22, "Create an app");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Title, copy and button label switch on whether an apps folder is set; the path line appears
    /// only when it is.
    /// </summary>
    private void RenderFolder(RenderTreeBuilder builder, CodingAppLibrary library)
    {
        var hasFolder = library.AppsFolder != null;

        builder.OpenElement(38, "section");
        builder.AddAttribute(39, "class", "sc-card sc-apps__folder");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "sc-grow");

        builder.OpenElement(42, "h2");
        builder.AddAttribute(43, "class", "sc-card__title");
        builder.AddContent(44, hasFolder ? "Your apps folder" : "Choose a home for your apps");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");

        builder.OpenElement(46, "p");
        builder.AddAttribute(47, "class", "sc-card__copy");
        builder.AddContent(48, hasFolder
            ? "New apps go here. Changing this folder keeps your existing apps in their current locations."
            : "Choose where Lanverel Code will create new apps. You can also add existing projects from other folders.");
        builder.CloseElement();

        if (hasFolder)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "sc-muted sc-mono sc-apps__path");
            builder.AddContent(51, library.AppsFolder);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(52, "\n            ");

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "sc-btn");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChooseFolderAsync));
        builder.AddContent(57, hasFolder ? "Change folder…" : "Choose apps folder…");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Inputs bind on change, so the fields update when focus leaves them, not on each keystroke;
    /// the name input is limited to 80 characters in the browser.
    /// </summary>
    private void RenderCreateForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(58, "section");
        builder.AddAttribute(59, "class", "sc-card sc-apps__form");
        builder.AddAttribute(60, "aria-label", "Create an app");
        builder.AddMarkupContent(61, "<h2 class=\"sc-card__title\">What would you like to build?</h2>\n                ");

        builder.OpenElement(62, "label");
        builder.AddAttribute(63, "class", "sc-field");
        builder.AddMarkupContent(64, "<span class=\"sc-field__label\">App name</span>");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "class", "sc-input");
        builder.AddAttribute(67, "placeholder", "Garden planner");
        builder.AddAttribute(68, "maxlength", "80");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(_name));
        // A null from the binder is stored as an empty string so later code can treat the fields
        // as non-null.
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value ?? "", _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                ");

        builder.OpenElement(72, "label");
        builder.AddAttribute(73, "class", "sc-field");
        builder.AddMarkupContent(74, "<span class=\"sc-field__label\">Describe your app</span>");
        builder.OpenElement(75, "textarea");
        builder.AddAttribute(76, "class", "sc-textarea");
        builder.AddAttribute(77, "rows", "4");
        builder.AddAttribute(78, "placeholder", "An app to plan my garden, track planting dates, and see what to harvest next.");
        builder.AddAttribute(79, "value", BindConverter.FormatValue(_description));
        builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, value => _description = value ?? "", _description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n                ");

        // The picker reports its choice only through this callback; nothing flows back into it
        // from the page.
        builder.OpenComponent<BuildModelPicker>(82);
        builder.AddComponentParameter(83, "SelectionChanged",
            EventCallback.Factory.Create<CodingModelChoice>(this, choice => _buildSelection = choice));
        builder.CloseComponent();
        builder.AddMarkupContent(84, "\n                ");
        builder.AddMarkupContent(85, "<p class=\"sc-muted\">Lanverel Code creates a project folder, opens its chat, and starts building. You can keep refining it there.</p>\n                ");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "sc-row");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddContent(92, "Build in chat");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n                    ");
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "type", "button");
        builder.AddAttribute(96, "class", "sc-btn");
        // Cancel only hides the form; the text is kept, and the model choice is cleared the next
        // time ShowCreate opens it.
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _create = false));
        builder.AddContent(98, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runtime status is read fresh on every render, which is why the change event re-renders the
    /// page. Stop appears only while the runtime reports the app busy, and Open app only when the
    /// status has a URL.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, CodingAppProject selected)
    {
        var status = Apps.Runtime.Status(selected.Id);

        builder.OpenElement(99, "section");
        builder.AddAttribute(100, "class", "sc-card sc-apps__detail");
        builder.AddMarkupContent(101, "<a href=\"/apps\">← All apps</a>\n                ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "sc-row sc-row--between");
        builder.OpenElement(104, "div");
        builder.OpenElement(105, "h2");
        builder.AddAttribute(106, "class", "sc-card__title");
        builder.AddContent(107, selected.Name);
        builder.CloseElement();
        builder.OpenElement(108, "p");
        builder.AddAttribute(109, "class", "sc-card__copy");
        builder.AddContent(110, selected.Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n                    ");
        builder.OpenElement(112, "span");
        // The accent style is added only for the Running state; other states keep the plain chip.
        builder.AddAttribute(113, "class", "sc-chip " + (status.State == CodingAppRunState.Running ? "sc-chip--accent" : ""));
        builder.AddContent(114, status.State.ToString());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n                ");

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "sc-muted sc-mono sc-apps__path");
        builder.AddContent(118, selected.Root);
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                ");

        builder.OpenElement(120, "p");
        builder.AddAttribute(121, "role", "status");
        builder.AddContent(122, status.Message);
        // Marks a run whose launch steps came from the saved launch file.
        if (status.Replayed)
            builder.AddMarkupContent(123, "<span class=\"sc-muted\">· Saved launch steps</span>");
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                ");

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "sc-row sc-apps__actions");
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "type", "button");
        builder.AddAttribute(129, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => WorkAsync(selected.Id)));
        builder.AddContent(131, "Work on this app");
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n                    ");
        builder.OpenElement(133, "button");
        builder.AddAttribute(134, "type", "button");
        builder.AddAttribute(135, "class", "sc-btn");
        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(selected.Id)));
        builder.AddContent(137, "Run app");
        builder.CloseElement();
        if (Apps.Runtime.IsBusy(selected.Id))
        {
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "sc-btn");
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopAsync(selected.Id)));
            builder.AddContent(142, "Stop app");
            builder.CloseElement();
        }
        // Copied to a local so the click handler opens the URL that was shown, not one from a
        // later status.
        var url = status.Url;
        if (url != null)
        {
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "class", "sc-btn");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPreviewAsync(url)));
            builder.AddMarkupContent(147, "Open app ↗");
            builder.CloseElement();
        }
        builder.OpenElement(148, "button");
        builder.AddAttribute(149, "type", "button");
        builder.AddAttribute(150, "class", "sc-btn");
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetupAsync(selected.Id)));
        builder.AddContent(152, "Set up Run app");
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n                    ");
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "type", "button");
        builder.AddAttribute(156, "class", "sc-btn");
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => WorkAsync(selected.Id, true)));
        builder.AddContent(158, "New chat");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\n                ");

        builder.OpenElement(160, "details");
        builder.AddAttribute(161, "class", "sc-apps__files");
        // Loads the listing lazily when the collapsed section is opened.
        builder.AddAttribute(162, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, FilesToggled));
        builder.AddMarkupContent(163, "<summary>Files</summary>\n                    ");
        builder.AddMarkupContent(164, "<p class=\"sc-muted\">Browse the actual project files. Source folders stay on your computer.</p>\n                    ");

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "sc-row");
        builder.OpenElement(167, "button");
        builder.AddAttribute(168, "type", "button");
        builder.AddAttribute(169, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadFilesAsync(".")));
        builder.AddContent(171, "Project folder");
        builder.CloseElement();
        // The Up button is hidden at the root, where UpAsync would only reload the root.
        if (_directory != ".")
        {
            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "type", "button");
            builder.AddAttribute(174, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpAsync));
            builder.AddContent(176, "Up one folder");
            builder.CloseElement();
        }
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "sc-muted sc-mono");
        builder.AddContent(179, _directory);
        builder.CloseElement();
        builder.AddMarkupContent(180, "\n                        ");
        builder.OpenElement(181, "button");
        builder.AddAttribute(182, "type", "button");
        builder.AddAttribute(183, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(selected.Root)));
        builder.AddContent(185, Ide.OpenLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(186, "\n                    ");

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "sc-apps__file-layout");
        builder.OpenElement(189, "nav");
        builder.AddAttribute(190, "class", "sc-apps__file-list");
        builder.AddAttribute(191, "aria-label", "Project files");
        // At most 500 entries are drawn to keep large folders from bloating the page; the note
        // below appears only when more exist.
        foreach (var file in _files.Take(500))
        {
            builder.OpenElement(192, "button");
            builder.AddAttribute(193, "type", "button");
            builder.AddAttribute(194, "class", "sc-apps__file " + (file.RelativePath == _file ? "sc-apps__file--active" : ""));
            // Each iteration captures its own file, so every button opens the entry it shows.
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FileAsync(file)));
            builder.AddContent(196, file.IsDirectory ? "▸ " : "");
            builder.AddContent(197, file.Name);
            builder.CloseElement();
        }
        if (_files.Count > 500)
            builder.AddMarkupContent(198, "<p class=\"sc-muted\">Showing 500 entries. Open your editor to see more.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(199, "\n                        ");

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "sc-apps__file-preview");
        if (_file != null)
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "sc-row sc-row--between");
            builder.OpenElement(204, "strong");
            builder.AddAttribute(205, "class", "sc-mono");
            builder.AddContent(206, _file);
            builder.CloseElement();
            builder.OpenElement(207, "button");
            builder.AddAttribute(208, "type", "button");
            builder.AddAttribute(209, "class", "sc-btn sc-btn--sm");
            // Within combines the app root with the previewed relative path to give the path
            // handed to the editor.
            builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(CodingAppPaths.Within(selected.Root, _file!))));
            builder.AddContent(211, "Open in editor");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(212, "\n                                ");
            builder.OpenElement(213, "pre");
            builder.AddContent(214, _fileText);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(215, "<p class=\"sc-muted\">Choose a file to preview its contents.</p>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(216, "\n                ");

        builder.OpenElement(217, "details");
        builder.AddAttribute(218, "class", "sc-apps__manage");
        builder.AddMarkupContent(219, "<summary>Manage app</summary>\n                    ");
        builder.AddMarkupContent(220, "<p class=\"sc-muted\">Remove the library entry and stop its running app. Your project files and chat history are kept.</p>\n                    ");
        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "type", "button");
        builder.AddAttribute(223, "class", "sc-btn sc-btn--danger");
        builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(selected.Id)));
        builder.AddContent(225, "Remove from My apps");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The search box updates on every keystroke, and the grid is filtered at once. An empty
    /// library and a search with no matches get different messages, while the grid element is
    /// always emitted, even when empty.
    /// </summary>
    private void RenderLibrary(RenderTreeBuilder builder, CodingAppLibrary library)
    {
        builder.OpenElement(226, "label");
        builder.AddAttribute(227, "class", "sc-field");
        builder.AddMarkupContent(228, "<span class=\"sc-field__label\">Find an app</span>");
        builder.OpenElement(229, "input");
        builder.AddAttribute(230, "class", "sc-input");
        builder.AddAttribute(231, "type", "search");
        builder.AddAttribute(232, "placeholder", "Search your apps");
        builder.AddAttribute(233, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(234, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value ?? "", _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Only one of the messages appears: an empty library wins over a search with no matches.
        if (library.Apps.Count == 0)
            builder.AddMarkupContent(235, "<section class=\"sc-card sc-empty\"><h2 class=\"sc-empty__title\">Your next idea starts here</h2><p>Create an app from a description, or add a project you already have.</p></section>");
        else if (!FilteredApps.Any())
            builder.AddMarkupContent(236, "<p class=\"sc-muted\">No apps match this search.</p>");

        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "sc-apps__grid");
        foreach (var app in FilteredApps)
        {
            var status = Apps.Runtime.Status(app.Id);

            builder.OpenElement(239, "article");
            builder.AddAttribute(240, "class", "sc-card sc-apps__tile");

            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "sc-row sc-row--between");
            builder.OpenElement(243, "a");
            builder.AddAttribute(244, "class", "sc-apps__name");
            builder.AddAttribute(245, "href", AppUrl(app.Id));
            builder.AddContent(246, app.Name);
            builder.CloseElement();
            builder.OpenElement(247, "span");
            builder.AddAttribute(248, "class", "sc-chip");
            // A missing folder overrides the run state, though the tile's Run and Work buttons
            // stay available.
            builder.AddContent(249, _available.Contains(app.Id) ? status.State.ToString() : "Folder missing");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(250, "\n                        ");

            builder.OpenElement(251, "p");
            builder.AddAttribute(252, "class", "sc-card__copy sc-grow");
            builder.AddContent(253, app.Description);
            builder.CloseElement();
            builder.AddMarkupContent(254, "\n                        ");

            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "sc-muted sc-mono sc-apps__path");
            builder.AddContent(257, app.Root);
            builder.CloseElement();

            // Tiles show the runtime message only while starting or after a failure, to keep the
            // grid compact; the detail card always shows it.
            if (status.State is CodingAppRunState.Starting or CodingAppRunState.Failed)
            {
                builder.OpenElement(258, "p");
                builder.AddAttribute(259, "role", "status");
                builder.AddContent(260, status.Message);
                builder.CloseElement();
            }

            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "sc-row sc-apps__actions");
            builder.OpenElement(263, "button");
            builder.AddAttribute(264, "type", "button");
            builder.AddAttribute(265, "class", "sc-btn sc-btn--primary");
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => WorkAsync(app.Id)));
            builder.AddContent(267, "Work on this app");
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n                            ");
            builder.OpenElement(269, "button");
            builder.AddAttribute(270, "type", "button");
            builder.AddAttribute(271, "class", "sc-btn");
            builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(app.Id)));
            builder.AddContent(273, "Run app");
            builder.CloseElement();
            // The tile uses a smaller "Stop" button, but it calls the same StopAsync as the detail
            // card.
            if (Apps.Runtime.IsBusy(app.Id))
            {
                builder.OpenElement(274, "button");
                builder.AddAttribute(275, "type", "button");
                builder.AddAttribute(276, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopAsync(app.Id)));
                builder.AddContent(278, "Stop");
                builder.CloseElement();
            }
            builder.OpenElement(279, "a");
            builder.AddAttribute(280, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(281, "href", AppUrl(app.Id));
            builder.AddContent(282, "Files & details");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Modal overlay showing the pending launch plan as JSON. Allow runs the plan through
    /// ApproveRunAsync; Cancel only clears the pending app, which removes the dialog without
    /// launching.
    /// </summary>
    private void RenderApproval(RenderTreeBuilder builder, CodingAppProject approval)
    {
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "sc-apps__approval");
        builder.AddAttribute(285, "role", "dialog");
        builder.AddAttribute(286, "aria-modal", "true");
        builder.AddAttribute(287, "aria-label", "Allow app launch");

        builder.OpenElement(288, "section");
        builder.AddAttribute(289, "class", "sc-card sc-apps__approval-card");
        builder.OpenElement(290, "h2");
        builder.AddAttribute(291, "class", "sc-card__title");
        builder.AddContent(292, "Run ");
        builder.AddContent(293, approval.Name);
        builder.AddContent(294, "?");
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n                ");
        builder.AddMarkupContent(296, "<p>Your permission settings ask before running programs. This launch runs code from the app folder.</p>\n                ");
        builder.OpenElement(297, "pre");
        builder.AddContent(298, _approvalPlan);
        builder.CloseElement();
        builder.AddMarkupContent(299, "\n                ");

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "sc-row");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "type", "button");
        builder.AddAttribute(304, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveRunAsync));
        builder.AddContent(306, "Allow this launch");
        builder.CloseElement();
        builder.OpenElement(307, "button");
        builder.AddAttribute(308, "type", "button");
        builder.AddAttribute(309, "class", "sc-btn");
        // Only _approval is cleared; the plan text is unused until the next Ask verdict overwrites
        // it.
        builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _approval = null));
        builder.AddContent(311, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}

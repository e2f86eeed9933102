/*
 * Blazor page that reads a default parent folder, lets the user choose a location and name,
 * creates the project folder through the library store, opens it as the workspace, starts a new
 * session and navigates to that session. The _busy flag is shared by loading, creating and
 * rendering: it disables the inputs and blocks a second create while one is running. _createdRoot
 * remembers the folder already made, so a retry after a failed workspace open does not create it
 * again. The render tree is written by hand with fixed sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.Hosting.Projects;

namespace MileVan.App.Components.Pages;

/// <summary>Start screen: create an empty project folder, then chat to build it.</summary>
[Route("/new-project")]
public class NewProject : ComponentBase
{
    private string _name = "";
    private string _location = "";
    /// <summary>
    /// Path returned by the last successful CreateProject call, compared with the freshly computed
    /// destination so retries can reuse it.
    /// </summary>
    private string? _createdRoot;
    private string? _error;
    private bool _busy;

    [Inject]
    private CodingAppLibraryStore Library { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IFolderPickerService Picker { get; set; } = null!;

    [Inject]
    private AppState State { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        _busy = true;
        try
        {
            // Reads the library on the thread pool, and falls back to
            // ProjectFolders.DefaultParentDirectory when AppsFolder is null.
            _location = await Task.Run(() => Library.Read().AppsFolder ?? ProjectFolders.DefaultParentDirectory);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task BrowseAsync()
    {
        // The picker starts at the current location; a null result keeps the location unchanged.
        var folder = await Picker.PickFolderAsync(new FolderPickerRequest("Choose project location", _location));
        if (folder is not null)
            _location = folder;
    }

    private async Task CreateAsync()
    {
        // Stops a second submit from starting another create while one is still in progress.
        if (_busy)
            return;

        _busy = true;
        _error = null;
        try
        {
            // For example, location "C:\Apps" and name " Demo " give "C:\Apps\Demo"; creation is
            // skipped only when this string equals the path CreateProject returned earlier.
            var destination = Path.Combine(Path.GetFullPath(_location), _name.Trim());
            if (_createdRoot != destination)
                _createdRoot = await Task.Run(() => Library.CreateProject(_location, _name));
            // If opening fails, State.LastError is shown and _createdRoot stays set, so
            // resubmitting the same name and location only retries the open.
            if (!await State.OpenWorkspaceAsync(_createdRoot))
            {
                _error = State.LastError;
                return;
            }

            var session = await State.NewSessionAsync();
            // Navigation waits until the session exists, because the URL is built from its Id.
            Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
        }
        catch (Exception ex)
        {
            // An exception from path resolution, creation, opening or session start is shown as a
            // message, and finally re-enables the form.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Sequence numbers are literal and tied to their position in the code; Blazor's diffing
    /// depends on them staying unique and stable, so added elements need new numbers rather than
    /// reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "New Project - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page");
        builder.AddMarkupContent(7, "<header class=\"sc-topbar\"><h1 class=\"sc-topbar__title\">New Project</h1></header>\n    ");

        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "sc-card");
        builder.AddMarkupContent(10, "<p class=\"sc-card__copy\">Create an empty folder for a new project, then start a chat to build it.</p>\n        ");

        builder.OpenElement(11, "form");
        builder.AddAttribute(12, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
        // Prevents the browser's own form submission, so only the CreateAsync callback handles
        // submit.
        builder.AddEventPreventDefaultAttribute(13, "onsubmit", true);

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "sc-field");
        builder.AddMarkupContent(16, "Project name\n                ");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "class", "sc-input");
        builder.AddAttribute(19, "aria-label", "Project name");
        builder.AddAttribute(20, "disabled", _busy);
        builder.AddAttribute(21, "autofocus");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_name));
        // The binder writes _name on the change event, not on every keystroke.
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => { _name = value!; }, _name));
        // Marks value as the attribute this binder updates, keeping the DOM value and field in
        // step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");

        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "sc-field");
        builder.AddMarkupContent(27, "Location\n                ");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "class", "sc-input");
        builder.AddAttribute(30, "aria-label", "Project location");
        builder.AddAttribute(31, "disabled", _busy);
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_location));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => { _location = value!; }, _location));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n            ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "sc-row");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "sc-btn");
        builder.AddAttribute(40, "disabled", _busy);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
        builder.AddMarkupContent(42, "Choose Location…");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n                ");

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "submit");
        builder.AddAttribute(46, "class", "sc-btn sc-btn--primary");
        // This is the only blank check: CreateAsync itself does not reject an empty name or
        // location.
        builder.AddAttribute(47, "disabled", _busy || string.IsNullOrWhiteSpace(_name) || string.IsNullOrWhiteSpace(_location));
        builder.AddContent(48, _busy ? "Creating…" : "Create Project");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "sc-btn");
        builder.AddAttribute(53, "disabled", _busy);
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/")));
        builder.AddContent(55, "Cancel");
        builder.CloseElement();

        builder.CloseElement();

        // The alert appears only while _error is set; CreateAsync clears it at the start of each
        // attempt.
        if (_error is not null)
        {
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(58, "role", "alert");
            builder.AddContent(59, _error);
            builder.CloseElement();
        }

        // Closes the form, the section and the outer div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

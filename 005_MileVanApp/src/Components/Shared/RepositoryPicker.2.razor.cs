/*
 * Shows the open repository and lets the user open another one, either through a picker or from a
 * list of recent repositories. The component subscribes to AppState.Changed when initialised and
 * unsubscribes in Dispose, re-rendering through InvokeAsync. Opening a repository navigates to "/"
 * only when the opener reports success. The recent list is reloaded each time its popover is
 * opened, keeping only paths that still exist as directories.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

public class RepositoryPicker : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private RepositoryOpener Opener { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    private bool _showRecent;
    private List<string> _recent = [];

    protected override void OnInitialized() => State.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task OpenAsync()
    {
        _showRecent = false;
        // Navigation happens only when PickAndOpenAsync returns true.
        if (await Opener.PickAndOpenAsync())
            Nav.NavigateTo("/");
    }

    private async Task OpenRecentAsync(string path)
    {
        _showRecent = false;
        if (await Opener.OpenAsync(path))
            Nav.NavigateTo("/");
    }

    private async Task ToggleRecentAsync()
    {
        // Closing the popover only flips the flag; reloading happens only on opening, so the list
        // is fresh each time it is shown.
        _showRecent = !_showRecent;
        if (!_showRecent) return;
        // Task.Run keeps the fetch and the Directory.Exists checks off the caller's context. While
        // this is pending, the popover first renders with the previous list, which is empty the
        // first time and so shows "No recent repositories.".
        _recent = await Task.Run(async () => (await State.Sessions.RecentRepositoriesAsync())
            .Where(Directory.Exists).ToList());
    }

    /// <summary>
    /// Removing the handler stops AppState from holding a reference to the disposed component.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-repo");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sc-repo__current");
        builder.AddAttribute(4, "title", State.RepositoryRoot ?? "No repository open");
        // A spinner is shown next to the name while a workspace is being opened.
        if (State.IsOpeningWorkspace)
            builder.AddMarkupContent(5, "<span class=\"sc-spinner\" aria-label=\"Opening repository\"></span>");
        builder.OpenElement(6, "span");
        // The name is muted and reads "No repository" when no root is set; otherwise it shows the
        // root's folder name.
        builder.AddAttribute(7, "class", "sc-repo__name " + (State.RepositoryRoot == null ? "sc-muted" : ""));
        var root = State.RepositoryRoot;
        builder.AddContent(8, root != null ? AppNavigation.FolderName(root) : "No repository");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sc-repo__actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "sc-btn sc-btn--sm sc-grow");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddMarkupContent(16, "Open…");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecentAsync));
        builder.AddAttribute(22, "aria-expanded", _showRecent);
        builder.AddMarkupContent(23, "Recent ▾");
        builder.CloseElement();
        builder.CloseElement();

        if (_showRecent)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "sc-popover");
            // With an empty list only this message is shown, because the loop below adds nothing.
            if (_recent.Count == 0)
                builder.AddMarkupContent(26, "<div class=\"sc-muted sc-popover__item\">No recent repositories.</div>");
            foreach (var path in _recent)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "sc-popover__item");
                builder.AddAttribute(30, "title", path);
                // Each button captures its own path, and opening it also closes the popover.
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRecentAsync(path)));
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "sc-popover__name");
                builder.AddContent(34, AppNavigation.FolderName(path));
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n                    ");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "sc-popover__path");
                builder.AddContent(38, path);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

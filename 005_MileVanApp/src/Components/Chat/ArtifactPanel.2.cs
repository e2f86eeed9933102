/*
 * Shows a side panel that previews one file from the repository next to a conversation and lets
 * the user open, refresh or browse for files. A path comes from the FilePath parameter, the path
 * box, the desktop picker or the folder browser, is resolved against RepositoryRoot in
 * OpenPathAsync, and is read on a background thread into _preview. A generation counter makes sure
 * that only the newest load writes its result, and Dispose bumps it and cancels the shared token.
 * BuildRenderTree picks a view from the preview kind and the source toggle.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using SydeTor.Chat.Components;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

/// <summary>A file artifact opened and refreshed from the desktop.</summary>
public class ArtifactPanel : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public string RepositoryRoot { get; set; } = "";
    [Parameter] public string? FilePath { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Holds the last successfully read file; it stays set while a refresh is running, but the
    /// loading view is drawn in its place.
    /// </summary>
    private CodingFilePreview? _preview;
    private IReadOnlyList<CodingFileItem> _files = Array.Empty<CodingFileItem>();
    /// <summary>
    /// Its token is passed to every background read and listing and is cancelled in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private string _path = "";
    /// <summary>
    /// Holds the last FilePath value acted on, so a re-render with the same parameter does not
    /// reopen the file and overwrite whatever the user typed into the path box.
    /// </summary>
    private string? _seenPath;
    private string? _error;
    private bool _loading;
    /// <summary>
    /// When true, Markdown and HTML are shown as plain text instead of rendered.
    /// </summary>
    private bool _source;
    private bool _browse;
    /// <summary>
    /// Starts empty and is set to RepositoryRoot on the first parameter pass; after that, the
    /// browser's navigation changes it.
    /// </summary>
    private string _directory = "";
    /// <summary>
    /// Each load takes the next number, and a load stores its result only if it still holds the
    /// newest number when it finishes.
    /// </summary>
    private int _generation;

    protected override async Task OnParametersSetAsync()
    {
        // This runs only while the folder is unset, so later parameter changes do not reset the
        // user's browsing position.
        if (_directory.Length == 0) _directory = RepositoryRoot;
        if (FilePath is not null && FilePath != _seenPath)
        {
            _seenPath = FilePath;
            _path = FilePath;
            await OpenPathAsync();
        }
    }

    private async Task OpenPathAsync()
    {
        // An empty path returns before the counter is bumped, so a load already running still
        // completes and is shown.
        if (string.IsNullOrWhiteSpace(_path)) { _error = "Enter a file path or choose Open file."; return; }
        // For example, if A is opened (generation 1) and B is opened (generation 2) before A
        // finishes, A's result, error and loading flag are all ignored.
        var generation = ++_generation;
        // Clearing _source makes each newly opened file start in rendered mode.
        _loading = true; _error = null; _source = false;
        try
        {
            // A relative input resolves under RepositoryRoot, so "docs/a.md" with root "C:\repo"
            // becomes "C:\repo\docs\a.md"; an absolute input is only normalised.
            var fullPath = Path.GetFullPath(_path.Trim(), RepositoryRoot);
            var preview = await Task.Run(() => CodingFilePreviews.ReadAsync(fullPath, _lifetime.Token), _lifetime.Token);
            // On success the box shows the resolved full path, so a later Refresh reopens the same
            // file.
            if (generation == _generation) { _preview = preview; _path = fullPath; }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (generation == _generation) { _error = exception.Message; _preview = null; }
        }
        finally { if (generation == _generation) _loading = false; }
    }

    /// <summary>
    /// Rereads whatever is currently in the path box, which may have been edited since the preview
    /// was loaded.
    /// </summary>
    private Task RefreshAsync() => OpenPathAsync();

    private async Task PickFileAsync()
    {
        // A file is opened only when the picker returns a non-null path.
        try { if (await Services.DesktopPlatform.PickFileAsync("Open an artifact") is { } path) { _path = path; await OpenPathAsync(); } }
        catch (Exception exception) { _error = exception.Message; }
    }

    private async Task OpenExternalAsync()
    {
        // Uses the path of the loaded preview, not the text in the box; a false result from the
        // platform becomes the error message.
        try { if (_preview is not null && !await Services.DesktopPlatform.OpenFileAsync(_preview.Path)) _error = "No app could open this file."; }
        catch (Exception exception) { _error = exception.Message; }
    }

    private async Task ToggleBrowserAsync()
    {
        _browse = !_browse;
        // The folder is listed again each time the browser opens, so files created since the last
        // visit appear; hiding it leaves _files as it was.
        if (_browse) await ListAsync();
    }

    private async Task ListAsync()
    {
        try { _files = await Task.Run(() => CodingFilePreviews.ListDirectory(_directory), _lifetime.Token); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { _error = exception.Message; }
    }

    /// <summary>
    /// A folder entry moves the browser into that folder, and a file entry closes the browser and
    /// loads the file.
    /// </summary>
    private async Task SelectAsync(CodingFileItem item)
    {
        if (item.IsDirectory) { _directory = item.Path; await ListAsync(); }
        else { _path = item.Path; _browse = false; await OpenPathAsync(); }
    }

    private async Task ParentAsync()
    {
        // Stops at the repository root. The paths are normalised, trailing separators are trimmed
        // and case is ignored, so "C:\repo\" and "c:\Repo" count as the root.
        if (string.Equals(Path.GetFullPath(_directory).TrimEnd('\\', '/'), Path.GetFullPath(RepositoryRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
        // GetDirectoryName returns null at a filesystem root, and the code then falls back to the
        // repository root.
        _directory = Path.GetDirectoryName(_directory) ?? RepositoryRoot; await ListAsync();
    }

    // The sandboxed frame loads nothing external and runs no scripts.
    private static string SandboxHtml(string html) =>
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline';\">" + html;

    /// <summary>
    /// Bumping the generation makes any load that finishes after disposal write nothing, and
    /// cancelling stops pending background work.
    /// </summary>
    public void Dispose() { _generation++; _lifetime.Cancel(); _lifetime.Dispose(); }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sess-artifacts");
        builder.AddAttribute(2, "aria-label", "Artifacts");
        // Keeps key presses inside the panel from reaching handlers on parent elements.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sess-artifacts__head");
        builder.AddMarkupContent(6, "<strong>Artifacts</strong>\n        ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "sess-btn");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickFileAsync));
        builder.AddMarkupContent(11, "Open file…");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "sess-btn");
        builder.AddAttribute(16, "aria-label", "Close artifacts");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddMarkupContent(18, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "form");
        builder.AddAttribute(21, "class", "sess-artifacts__path");
        builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, OpenPathAsync));
        // Prevents the browser's default form submission, so pressing Enter only runs
        // OpenPathAsync.
        builder.AddEventPreventDefaultAttribute(23, "onsubmit", true);
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "sc-input");
        builder.AddAttribute(26, "aria-label", "Artifact file path");
        builder.AddAttribute(27, "placeholder", "Repository-relative or full file path");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_path));
        // Updates _path on every keystroke rather than on change, so submitting reads the latest
        // text.
        builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => _path = value, _path));
        // Tells the renderer that the browser changes the value attribute itself, so diffing does
        // not fight the user's typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");
        builder.AddMarkupContent(31, "<button type=\"submit\" class=\"sess-btn\">Open</button>");
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "sess-artifacts__error");
            builder.AddAttribute(34, "role", "alert");
            builder.AddContent(35, _error);
            builder.CloseElement();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "sess-artifacts__toolbar");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "sess-btn");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBrowserAsync));
        builder.AddContent(42, _browse ? "Hide files" : "Browse repository");
        builder.CloseElement();
        if (_preview is not null)
        {
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", "sess-btn");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddContent(47, "Refresh");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "sess-btn");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExternalAsync));
            builder.AddContent(53, "Open in default app");
            builder.CloseElement();
            // The pattern binds as Kind is (Markdown or Html), so the toggle appears only for
            // those two kinds and only when text was read.
            if (_preview.Text is not null && _preview.Kind is CodingFilePreviewKind.Markdown or CodingFilePreviewKind.Html)
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "button");
                builder.AddAttribute(56, "class", "sess-btn");
                builder.AddAttribute(57, "aria-pressed", _source);
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _source = !_source; }));
                builder.AddContent(59, _source ? "Preview" : "Source");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (_browse)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "sess-artifacts__browser");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "sess-artifacts__folder");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "sess-btn");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ParentAsync));
            builder.AddMarkupContent(68, "↑");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                ");
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "title", _directory);
            // At the root this shows "."; the tooltip carries the full path.
            builder.AddContent(72, Path.GetRelativePath(RepositoryRoot, _directory));
            builder.CloseElement();
            builder.CloseElement();
            foreach (var item in _files)
            {
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "type", "button");
                builder.AddAttribute(75, "class", "sess-artifacts__file");
                builder.AddAttribute(76, "title", item.Path);
                // Each iteration has its own loop variable, so each button's lambda selects its
                // own entry.
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(item)));
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "aria-hidden", "true");
                builder.AddContent(80, item.IsDirectory ? "▸" : "▤");
                builder.CloseElement();
                builder.AddContent(81, " ");
                builder.AddContent(82, item.Name);
                builder.CloseElement();
            }
            if (_files.Count == 0)
                builder.AddMarkupContent(83, "<p class=\"sess-muted\">No files in this folder.</p>");
            builder.CloseElement();
        }

        // Loading takes precedence over an existing preview, so a refresh hides the old content
        // until the new read ends.
        if (_loading)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "sess-artifacts__empty");
            builder.AddAttribute(86, "role", "status");
            builder.OpenComponent<Spinner>(87);
            builder.CloseComponent();
            builder.AddMarkupContent(88, " Loading file…");
            builder.CloseElement();
        }
        else if (_preview is { } preview)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "sess-artifacts__title");
            builder.OpenElement(91, "strong");
            builder.AddContent(92, preview.Name);
            builder.CloseElement();
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "sess-muted");
            // "N0" uses the current culture, so 12345 bytes appears as "12,345" under en-US.
            builder.AddContent(95, preview.Bytes.ToString("N0"));
            builder.AddContent(96, " bytes");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n        ");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "sess-artifacts__preview");
            // The branches are checked in order. With _source set, Markdown and HTML skip their
            // rendered branches and reach the plain-text branch, while images and PDFs ignore the
            // toggle.
            if (!_source && preview.Kind == CodingFilePreviewKind.Markdown)
            {
                builder.OpenComponent<MarkdownView>(100);
                builder.AddComponentParameter(101, "Markdown", preview.Text);
                builder.CloseComponent();
            }
            else if (preview.Kind == CodingFilePreviewKind.Image)
            {
                builder.OpenElement(102, "img");
                builder.AddAttribute(103, "class", "sess-artifacts__image");
                builder.AddAttribute(104, "src", preview.DataUrl);
                builder.AddAttribute(105, "alt", preview.Name);
                builder.CloseElement();
            }
            else if (preview.Kind == CodingFilePreviewKind.Pdf)
            {
                builder.OpenElement(106, "iframe");
                builder.AddAttribute(107, "class", "sess-artifacts__frame");
                builder.AddAttribute(108, "title", preview.Name);
                // Only the part after the first comma of the data URL becomes the fragment, so
                // "data:application/pdf;base64,AAAA" yields "pdf-preview.html#AAAA".
                builder.AddAttribute(109, "src", "pdf-preview.html#" + preview.DataUrl.Split(',', 2)[1]);
                builder.CloseElement();
            }
            else if (!_source && preview.Kind == CodingFilePreviewKind.Html)
            {
                builder.OpenElement(110, "iframe");
                builder.AddAttribute(111, "class", "sess-artifacts__frame");
                builder.AddAttribute(112, "title", preview.Name);
                // An empty sandbox attribute applies every sandbox restriction to the frame's
                // content.
                builder.AddAttribute(113, "sandbox");
                builder.AddAttribute(114, "srcdoc", SandboxHtml(preview.Text));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(115, "pre");
                builder.AddAttribute(116, "class", "sess-artifacts__text");
                // Code, CSV and any other text kind, plus Markdown and HTML in source mode, are
                // added as text content, so the markup is shown rather than interpreted.
                builder.AddContent(117, preview.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(118, "<div class=\"sess-artifacts__empty\">Open a file to view Markdown, code, CSV, HTML, images or PDF alongside your conversation.</div>");
        }

        builder.CloseElement();
    }
}

/*
 * Shows files from a session's working folder in a side panel as rendered Markdown, images, PDFs,
 * sandboxed HTML or plain text. Paths come from the text box, the desktop file dialog, the folder
 * browser or the FilePath parameter, and all of them go through OpenPathAsync. That method checks
 * the root again on a worker thread, reads the file and stores the result in _preview for
 * BuildRenderTree to draw. Each load takes a new _generation number, and only the newest load may
 * write preview, error or loading state. Dispose bumps that number and cancels _lifetime, whose
 * token every background call shares.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Chat.Components;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

/// <summary>Side panel that previews repository files next to the conversation.</summary>
public class ArtifactPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// The loaded file, or null to show the empty hint; only the newest load replaces it, and
    /// listing or external-open failures clear it.
    /// </summary>
    CodingFilePreview? _preview;
    /// <summary>
    /// Entries of _directory for the browser; a failed listing resets it to empty.
    /// </summary>
    IReadOnlyList<CodingFileItem> _files = Array.Empty<CodingFileItem>();
    /// <summary>
    /// Text in the path box, bound on every keystroke; after a successful load it becomes the
    /// preview's own Path.
    /// </summary>
    string _path = "";
    /// <summary>
    /// Folder shown in the browser; it starts at RepositoryRoot and moves through SelectAsync and
    /// ParentAsync.
    /// </summary>
    string _directory = "";
    /// <summary>
    /// Last FilePath value acted on, so re-renders that pass the same value do not reload over the
    /// user's own navigation.
    /// </summary>
    string? _seenPath;
    string? _error;
    bool _loading;
    /// <summary>
    /// When true, Markdown and HTML show raw text instead of rendered output; each load resets it.
    /// </summary>
    bool _source;
    bool _browse;
    /// <summary>
    /// Identifies the newest OpenPathAsync call: load A takes 1, load B takes 2, and when A
    /// finishes late it sees 2 != 1 and drops its result.
    /// </summary>
    int _generation;
    readonly CancellationTokenSource _lifetime = new();
    ElementReference _pdfFrame;
    /// <summary>
    /// The PDF preview already sent to the frame, compared by reference so each preview object is
    /// posted once, however many renders follow.
    /// </summary>
    CodingFilePreview? _postedPdf;

    [Inject] IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired] public string? RepositoryRoot { get; set; }
    [Parameter] public string? FilePath { get; set; }
    /// <summary>
    /// Optional extra check, awaited only after the root folder exists; whatever it throws becomes
    /// the error banner.
    /// </summary>
    [Parameter] public Func<CancellationToken, Task>? ValidateWorkspace { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The PDF frame exists only after render; hand each new preview's base64 payload to it once.
        if (_preview is not { Kind: CodingFilePreviewKind.Pdf, DataUrl: { } url } preview
            || ReferenceEquals(preview, _postedPdf))
            return;
        // Recorded before the JS call so a render during the await cannot post the same preview
        // twice; a failed post is not retried.
        _postedPdf = preview;
        // Keeps only the text after the first comma of the data URL, which is the payload without
        // its "data:...;base64" header.
        var data = url.Split(',', 2)[1];
        try { await JS.InvokeVoidAsync("milevan.showPdfPreview", _pdfFrame, data); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
            // A JS error, a lost connection or a missing renderer becomes a message instead of an
            // unhandled exception.
            _error = "Could not show this PDF here. Use Open in default app.";
            // Changes made in OnAfterRenderAsync do not trigger a render by themselves, so the
            // banner needs an explicit request.
            StateHasChanged();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Directory checks run off the UI thread so a wedged filesystem cannot freeze chat.
        _directory = RepositoryRoot ?? "";
        // With a FilePath, OnParametersSetAsync loads the file and OpenPathAsync checks the root
        // itself, so this early check only serves an empty panel.
        if (FilePath is not null) return;
        var token = _lifetime.Token;
        try
        {
            // A missing folder or failed validation becomes the banner text; cancellation after
            // Dispose is ignored.
            await Task.Run(() => RequireWorkspaceRootAsync(token), token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = ex.Message; }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Only a new FilePath value loads, so the panel keeps whatever the user opened since.
        if (FilePath is not null && FilePath != _seenPath)
        {
            _seenPath = FilePath;
            _path = FilePath;
            await OpenPathAsync();
        }
    }

    async Task<string> RequireWorkspaceRootAsync(CancellationToken ct)
    {
        // Read once so the null check, the existence check and the return all see the same value.
        var root = RepositoryRoot;
        if (root is null || !Directory.Exists(root))
            throw new DirectoryNotFoundException("The session's working folder is unavailable.");
        // ConfigureAwait(false) keeps the continuation off the UI context, since callers run this
        // inside Task.Run.
        if (ValidateWorkspace is { } validateWorkspace)
            await validateWorkspace(ct).ConfigureAwait(false);
        return root;
    }

    async Task OpenPathAsync()
    {
        // Blank input returns before _generation is bumped, so a load already in flight still
        // completes.
        if (string.IsNullOrWhiteSpace(_path)) { _error = "Enter a file path or choose Open file."; return; }
        // Claims this call as the newest; any later call or Dispose makes it stale.
        var generation = ++_generation;
        // The old preview stays in _preview, but the spinner hides it until the new result
        // arrives.
        _loading = true; _error = null; _source = false;
        try
        {
            // Token and trimmed path are captured on the UI thread, so edits to the box during the
            // load do not change what is read.
            var token = _lifetime.Token; var path = _path.Trim();
            var preview = await Task.Run(async () =>
            {
                // Resolve inside the worker too: a mapped or network root may be unavailable.
                var root = await RequireWorkspaceRootAsync(token).ConfigureAwait(false);
                // A relative path resolves against the root, so root C:\repo with "docs\a.md"
                // gives C:\repo\docs\a.md; a fully qualified path ignores the root.
                var absolute = Path.GetFullPath(path, root);
                // Only relative input is tested against the root; fully qualified paths, such as
                // those returned by the file dialog, are read as given.
                if (!Path.IsPathFullyQualified(path) && !SydeTor.Coding.Ide.EditorPathPolicy.IsUnder(absolute, root))
                    throw new IOException("Enter a path inside the working folder or choose Open file.");
                return await CodingFilePreviews.ReadAsync(absolute, token).ConfigureAwait(false);
            }, token);
            // A newer load or Dispose started while this one ran, so this result is discarded.
            if (generation != _generation) return;
            // The path box takes the preview's Path, so a relative entry is replaced by the path
            // that was read.
            _preview = preview; _path = preview.Path;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (generation == _generation) { _error = ex.Message; _preview = null; } }
        finally { if (generation == _generation) _loading = false; }
    }

    /// <summary>
    /// Re-reads whatever is in the path box, which may differ from the shown preview if the text
    /// was edited.
    /// </summary>
    Task RefreshAsync() => OpenPathAsync();

    async Task PickFileAsync()
    {
        try
        {
            var file = await DesktopPlatform.PickFileAsync("Open an artifact", Array.Empty<string>());
            // A cancelled dialog returns null and leaves the panel unchanged.
            if (file is not null) { _path = file; await OpenPathAsync(); }
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    async Task OpenExternalAsync()
    {
        if (_preview is not { } p) return;
        try
        {
            var token = _lifetime.Token;
            // Confirms the working folder still resolves before an external app is launched.
            await Task.Run(() => RequireWorkspaceRootAsync(token), token);
            token.ThrowIfCancellationRequested();
            // Uses the preview's Path rather than _path, so edits to the box do not change which
            // file opens; false means no handler took it.
            if (!await DesktopPlatform.OpenFileAsync(p.Path))
                _error = "No app could open this file.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _preview = null; _error = ex.Message; }
    }

    async Task ToggleBrowserAsync()
    {
        _browse = !_browse;
        // The folder is listed again each time the browser opens; hiding it keeps _directory, so
        // the next open returns to the same folder.
        if (_browse) await ListAsync();
    }

    async Task ListAsync()
    {
        try
        {
            // The folder is captured so navigation during the listing does not change which folder
            // is read.
            var token = _lifetime.Token; var directory = _directory;
            _files = await Task.Run(async () =>
            {
                await RequireWorkspaceRootAsync(token).ConfigureAwait(false);
                return CodingFilePreviews.ListDirectory(directory);
            }, token);
            // A successful listing clears any earlier error banner.
            _error = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _files = Array.Empty<CodingFileItem>(); _preview = null; _error = ex.Message; }
    }

    async Task SelectAsync(CodingFileItem item)
    {
        // Folders navigate inside the browser; files close it and load into the preview.
        if (item.IsDirectory)
        {
            _directory = item.Path;
            await ListAsync();
        }
        else
        {
            _path = item.Path;
            _browse = false;
            await OpenPathAsync();
        }
    }

    async Task ParentAsync()
    {
        // Stops at the root: both sides become full paths without trailing separators and are
        // compared ignoring case, so "C:\repo\" and "c:\Repo" count as equal and the up button
        // does nothing.
        if (RepositoryRoot is null || string.Equals(Path.GetFullPath(_directory).TrimEnd('\\', '/'), Path.GetFullPath(RepositoryRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return;
        // GetDirectoryName returns null only for a filesystem root, and RepositoryRoot is the
        // fallback then.
        _directory = Path.GetDirectoryName(_directory) ?? RepositoryRoot;
        await ListAsync();
    }

    // A data-only CSP keeps scripts and external assets inert even in the packaged WebView.
    static string SandboxHtml(string html) =>
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline';\">" + html;

    /// <summary>
    /// The generation is bumped first so running loads see themselves as stale; then the shared
    /// token is cancelled and the source disposed.
    /// </summary>
    public void Dispose() { ++_generation; _lifetime.Cancel(); _lifetime.Dispose(); }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sess-artifacts");
        builder.AddAttribute(2, "aria-label", "Artifacts");
        // Keydown events stop at the panel and do not reach handlers outside it.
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
        // Enter or the Open button loads the typed path; the default submit is prevented so the
        // page does not navigate.
        builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, OpenPathAsync));
        builder.AddEventPreventDefaultAttribute(23, "onsubmit", true);
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "sc-input");
        builder.AddAttribute(26, "aria-label", "Artifact file path");
        builder.AddAttribute(27, "placeholder", "Repository-relative or full file path");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_path));
        builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => _path = value, _path));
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
            // The Preview/Source toggle is offered only for Markdown or HTML that has text.
            if (_preview.Text is not null && _preview.Kind is CodingFilePreviewKind.Markdown or CodingFilePreviewKind.Html)
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "button");
                builder.AddAttribute(56, "class", "sess-btn");
                builder.AddAttribute(57, "aria-pressed", _source ? "true" : "false");
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _source = !_source; }));
                builder.AddContent(59, _source ? "Preview" : "Source");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // The browser needs a root because it shows the current folder relative to it.
        if (_browse && RepositoryRoot is { } root)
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
            // Root C:\repo with folder C:\repo\docs shows "docs"; at the root itself it shows ".".
            builder.AddContent(72, Path.GetRelativePath(root, _directory));
            builder.CloseElement();
            builder.CloseElement();
            foreach (var item in _files)
            {
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "type", "button");
                builder.AddAttribute(75, "class", "sess-artifacts__file");
                builder.AddAttribute(76, "title", item.Path);
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(item)));
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "aria-hidden", "true");
                builder.AddContent(80, item.IsDirectory ? "▸" : "▤");
                builder.CloseElement();
                builder.AddContent(81, " ");
                builder.AddContent(82, item.Name);
                builder.CloseElement();
            }
            // Also shown after a failed listing, because failure empties _files.
            if (_files.Count == 0)
                builder.AddMarkupContent(83, "<p class=\"sess-muted\">No files in this folder.</p>");
            builder.CloseElement();
        }

        // While loading, the spinner replaces any existing preview.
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
            // "N0" groups thousands by the current culture, so 1234567 shows as "1,234,567" in
            // en-US.
            builder.AddContent(95, preview.Bytes.ToString("N0"));
            builder.AddContent(96, " bytes");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n        ");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "sess-artifacts__preview");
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
                // Loads a local page; the file's bytes reach it later through OnAfterRenderAsync.
                builder.AddAttribute(109, "src", "pdf-preview.html");
                // Keyed by the preview object, so each new PDF gets a fresh iframe and the
                // captured reference points at that frame.
                builder.SetKey(preview);
                builder.AddElementReferenceCapture(110, value => _pdfFrame = value);
                builder.CloseElement();
            }
            else if (!_source && preview.Kind == CodingFilePreviewKind.Html)
            {
                builder.OpenElement(111, "iframe");
                builder.AddAttribute(112, "class", "sess-artifacts__frame");
                builder.AddAttribute(113, "title", preview.Name);
                // An empty sandbox attribute applies every restriction, so scripts in the document
                // do not run.
                builder.AddAttribute(114, "sandbox");
                builder.AddAttribute(115, "srcdoc", SandboxHtml(preview.Text));
                builder.CloseElement();
            }
            else
            {
                // Any other kind, plus Markdown or HTML while _source is on, shows as plain text.
                builder.OpenElement(116, "pre");
                builder.AddAttribute(117, "class", "sess-artifacts__text");
                builder.AddContent(118, preview.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Shown only when nothing is loading and no preview is held.
            builder.AddMarkupContent(119, "<div class=\"sess-artifacts__empty\">Open a file to view Markdown, code, CSV, HTML, images or PDF alongside your conversation.</div>");
        }

        builder.CloseElement();
    }
}

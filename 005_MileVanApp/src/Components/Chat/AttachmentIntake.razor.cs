/*
 * A Blazor component that gathers chat attachments from a file picker, from the keyboard, or from
 * file URLs pasted from the desktop pasteboard, and hands the merged list back to its parent. Both
 * import paths follow the same steps: snapshot the parameters and _generation, mark the component
 * busy, copy each source into storage through ImportFileAsync, then publish through
 * PublishFilesAsync. _busy keeps a second import from starting while one runs. ResumeAfterReset
 * advances _generation, so an import that was already running publishes nothing. Image previews
 * are kept as data URLs in _thumbnails, keyed by attachment id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

public class AttachmentIntake : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The N format gives 32 hex digits with no dashes, so each instance gets its own element id
    /// unless the parent supplies PickerId.
    /// </summary>
    private readonly string _generatedInputId = $"attachments-{Guid.NewGuid():N}";
    private ElementReference _root;
    private InputFile? _input;
    private DotNetObjectReference<AttachmentIntake>? _reference;
    /// <summary>
    /// Maps an attachment id to a data URL preview; only images of 2 MiB or less get an entry.
    /// </summary>
    private readonly Dictionary<string,string> _thumbnails = new();
    /// <summary>
    /// _busy disables the input and makes both import entry points return at once; _disposed stops
    /// callbacks and publication once DisposeAsync has begun.
    /// </summary>
    private bool _busy, _disposed;
    /// <summary>Advanced by <see cref="ResumeAfterReset"/>; an import begun before it publishes nothing.</summary>
    private int _generation;
    private string? _error;

    [Inject] private AppState App { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public required string SessionId { get; set; }
    [Parameter] public IReadOnlyList<CodingAttachment> Files { get; set; } = Array.Empty<CodingAttachment>();
    [Parameter] public EventCallback<IReadOnlyList<CodingAttachment>> FilesChanged { get; set; }
    [Parameter] public long FilesRevision { get; set; }
    /// <summary>
    /// When set, this is given the revision captured at import start and returns false to reject
    /// the list; it also makes ImportFileAsync use versioned draft imports instead of
    /// AttachmentStore.
    /// </summary>
    [Parameter] public Func<long,IReadOnlyList<CodingAttachment>,Task<bool>>? ApplyFiles { get; set; }
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }
    [Parameter] public EventCallback<string?> OnOpen { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Compact { get; set; }
    [Parameter] public string? PickerId { get; set; }
    /// <summary>
    /// PickAsync, the label's for attribute, the InputFile id and the JS attach call all use this
    /// id, so a parent-supplied PickerId must stay stable and unique on the page.
    /// </summary>
    private string _inputId => PickerId ?? _generatedInputId;

    public Task PickAsync() => JS.InvokeVoidAsync("milevan.pickFiles", _inputId).AsTask();

    /// <summary>After the chat cleared its attachments: imports still running publish nothing, and the last error and previews go.</summary>
    public void ResumeAfterReset()
    {
        _generation++;
        _error = null;
        _thumbnails.Clear();
    }
    /// <summary>
    /// With no workspace, a default-constructed options object supplies the limits.
    /// </summary>
    private CodingAttachmentOptions Limits => App.Workspace?.CodingOptions.AttachmentLimits ?? new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-attachment-intake " + (_busy ? "sess-attachment-intake--busy" : ""));
        builder.AddElementReferenceCapture(2, value => _root = value);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sess-attachments");
        builder.AddAttribute(5, "aria-label", "Attachments");
        foreach (var file in Files)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sess-attachment");
            // Keying by Id lets the renderer keep each row's elements when attachments are removed
            // or reordered.
            builder.SetKey(file.Id);
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "sess-attachment__open");
            builder.AddAttribute(11, "title", $"Open {file.FileName}");
            builder.AddAttribute(12, "aria-label", $"Open {file.FileName}");
            // The lambda captures this iteration's file, so each button opens its own LocalPath.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(file.LocalPath)));
            if (_thumbnails.TryGetValue(file.Id, out var thumbnail))
            {
                builder.OpenElement(14, "img");
                builder.AddAttribute(15, "src", thumbnail);
                builder.AddAttribute(16, "alt");
                builder.CloseElement();
            }
            builder.OpenElement(17, "span");
            builder.AddContent(18, file.FileName);
            builder.AddContent(19, " ");
            builder.OpenElement(20, "small");
            builder.AddContent(21, FormatSize(file.Length));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "sess-attachment__remove");
            builder.AddAttribute(26, "aria-label", $"Remove {file.FileName}");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(file.Id)));
            builder.AddMarkupContent(28, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n    ");
        builder.AddContent(30, ChildContent);
        builder.AddMarkupContent(31, "\n    ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "sess-attachment-actions " + (Compact ? "sess-attachment-actions--compact" : ""));
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "for", _inputId);
        builder.AddAttribute(36, "class", "sess-btn");
        // The label takes keyboard focus in place of the input (which has tabindex -1), and
        // OnPickerKeyDown turns Enter or Space into a picker open.
        builder.AddAttribute(37, "tabindex", "0");
        builder.AddAttribute(38, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPickerKeyDown));
        builder.AddContent(39, "Attach files");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n        ");
        builder.OpenComponent<InputFile>(41);
        builder.AddComponentParameter(42, "id", _inputId);
        builder.AddComponentParameter(43, "class", "sess-attachment-input");
        builder.AddComponentParameter(44, "tabindex", "-1");
        builder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportBrowserFilesAsync));
        builder.AddComponentParameter(46, "multiple", true);
        // Disabling the input while busy blocks a second browser selection until the current
        // import calls SetBusyAsync(false).
        builder.AddComponentParameter(47, "disabled", _busy);
        builder.AddComponentReferenceCapture(48, value => _input = (InputFile)value);
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n        ");
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "sess-muted");
        builder.AddAttribute(52, "role", "status");
        builder.AddContent(53, _busy ? "Adding attachments…" : Compact ? "" : "Paste images or files · Drop files here");
        builder.CloseElement();
        builder.CloseElement();
        if (_error is not null)
        {
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "sess-error");
            builder.AddAttribute(56, "role", "alert");
            builder.AddContent(57, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render, when _root holds the captured div element.
        if (!firstRender) return;
        _reference = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("milevan.attachFiles", _root, _inputId, _reference);
    }

    private async Task OnPickerKeyDown(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or " ") await JS.InvokeVoidAsync("milevan.pickFiles", _inputId);
    }

    private async Task ImportBrowserFilesAsync(InputFileChangeEventArgs e)
    {
        // Parameters and _generation are copied before the first await, so publication uses the
        // values from when the import began even if the parent re-renders meanwhile.
        if (_busy) return;
        var expectedRevision = FilesRevision;
        var apply = ApplyFiles;
        var changed = FilesChanged;
        var conversationId = SessionId;
        var generation = _generation;
        var added = Files.ToList();
        await SetBusyAsync(true);
        _error = null;
        var imports = new List<SessionComposerDraftHost.Import>();
        try
        {
            // int.MaxValue lifts InputFile's default cap on the number of files returned.
            var browserFiles = e.GetMultipleFiles(int.MaxValue);
            // The batch check counts existing plus new files, for example 3 attached and 2 picked
            // gives 5. If it throws, the outer catch shows the message and nothing is published.
            Limits.ValidateBatch(added.Count + browserFiles.Count,
                added.Sum(f => f.Length) + browserFiles.Sum(f => f.Size));
            foreach (var source in browserFiles)
            {
                // A failure here skips only this file; the others are still published, and _error
                // keeps the message from the last file that failed.
                try
                {
                    Limits.ValidateFile(source.Size);
                    // A MaxFileBytes of 0 is treated as no limit, so the stream cap becomes
                    // long.MaxValue.
                    await using var stream = source.OpenReadStream(Limits.MaxFileBytes > 0 ? Limits.MaxFileBytes : long.MaxValue);
                    var file = await ImportFileAsync(conversationId, source.Name, stream, imports, apply is not null);
                    added.Add(file);
                    // 2 * 1024 * 1024 is 2,097,152 bytes. Larger images are listed without a
                    // preview.
                    if (file.IsImage && file.Length <= 2 * 1024 * 1024)
                    {
                        var bytes = await File.ReadAllBytesAsync(file.LocalPath);
                        _thumbnails[file.Id] = $"data:{file.MediaType};base64,{Convert.ToBase64String(bytes)}";
                    }
                }
                catch (Exception ex) { _error = $"Could not attach '{source.Name}': {ex.Message}"; }
            }
            // A ResumeAfterReset call during the import changes _generation, so the stale list is
            // dropped here.
            if (!_disposed && generation == _generation) await PublishFilesAsync(expectedRevision, added, apply, changed);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            // Imports are disposed only after publication, and also on failure, so each one
            // collected in ImportFileAsync is released exactly once.
            foreach (var import in imports) import.Dispose();
            await SetBusyAsync(false);
        }
    }

    [JSInvokable]
    public async Task PasteLocalFilesAsync()
    {
        if (_busy) return;
        var expectedRevision = FilesRevision;
        var apply = ApplyFiles;
        var changed = FilesChanged;
        var conversationId = SessionId;
        var generation = _generation;
        var added = Files.ToList();
        await SetBusyAsync(true);
        _error = null;
        var imports = new List<SessionComposerDraftHost.Import>();
        try
        {
            // The pasteboard is read for NSUrl objects only; non-file URLs and empty paths are
            // filtered out, and a null result becomes an empty list.
            var copied = await DesktopPlatform.InvokeAsync(() => AppKit.NSPasteboard.GeneralPasteboard.ReadObjectsForClasses(
                    new[] { new ObjCRuntime.Class(typeof(Foundation.NSUrl)) }, null)
                ?.OfType<Foundation.NSUrl>().Where(url => url.IsFileUrl && !string.IsNullOrEmpty(url.Path))
                .Select(url => url.Path!).ToList() ?? new());
            // Paths that are not existing files, such as folders, are dropped; the error message
            // below uses the difference between copied and paths to choose its wording.
            var paths = copied.Where(File.Exists).ToList();
            if (paths.Count == 0)
            {
                _error = copied.Count > 0 ? "Folders can't be pasted as attachments. Paste or attach the files inside them." : "There are no copied files to paste.";
                return;
            }
            foreach (var path in paths)
            {
                // Limits are checked per pasted file against the running total. Unlike the picker
                // path, there is no per-file catch, so one failure aborts the whole paste and
                // nothing is published.
                Limits.ValidateBatch(added.Count + 1, added.Sum(f => f.Length) + new FileInfo(path).Length);
                await using var stream = File.OpenRead(path);
                added.Add(await ImportFileAsync(conversationId, Path.GetFileName(path), stream, imports, apply is not null));
            }
            if (!_disposed && generation == _generation) await PublishFilesAsync(expectedRevision, added, apply, changed);
        }
        catch (Exception ex) { _error = $"Could not paste files: {ex.Message}"; }
        finally
        {
            foreach (var import in imports) import.Dispose();
            await SetBusyAsync(false);
        }
    }

    private async Task SetBusyAsync(bool value)
    {
        _busy = value;
        // After disposal only the flag changes; the parent callback and re-render are skipped.
        if (!_disposed)
        {
            await BusyChanged.InvokeAsync(value);
            StateHasChanged();
        }
    }

    private async Task<CodingAttachment> ImportFileAsync(string conversationId, string name, Stream stream,
        List<SessionComposerDraftHost.Import> imports, bool versioned)
    {
        // Without ApplyFiles, the file goes straight into an AttachmentStore built from the app
        // paths and the current limits, and no Import is tracked.
        if (!versioned)
            return await new AttachmentStore(App.Paths, Limits).ImportAsync(conversationId, name, stream);
        var import = await App.ComposerDrafts.ImportAsync(conversationId, name, stream, Limits);
        imports.Add(import);
        return import.File;
    }

    private async Task PublishFilesAsync(long expectedRevision, IReadOnlyList<CodingAttachment> files,
        Func<long,IReadOnlyList<CodingAttachment>,Task<bool>>? apply, EventCallback<IReadOnlyList<CodingAttachment>> changed)
    {
        // Without ApplyFiles, the list is pushed through FilesChanged without any revision check.
        if (apply is null)
        {
            await changed.InvokeAsync(files);
        }
        else if (!await apply(expectedRevision, files))
        {
            // A false result means the parent's revision moved on since expectedRevision was
            // captured, so the merged list was not applied.
            _error = "Attachments changed while these files were being added. Try again.";
        }
    }

    private Task RemoveAsync(string id)
    {
        // The preview is dropped first. The remaining list is then published against the current
        // FilesRevision, with no busy check.
        _thumbnails.Remove(id);
        return PublishFilesAsync(FilesRevision,
            Files.Where(f => f.Id != id).ToArray(), ApplyFiles, FilesChanged);
    }
    /// <summary>
    /// Below 1 MiB the size is shown in KB with a floor of 1: 512 bytes shows as 1 KB and 1536
    /// bytes as 1.5 KB. From 1 MiB it is shown in MB, so 3,145,728 bytes shows as 3 MB.
    /// </summary>
    private static string FormatSize(long size) => size < 1024 * 1024
        ? $"{Math.Max(1, size / 1024.0):0.#} KB" : $"{size / 1048576.0:0.#} MB";
    public async ValueTask DisposeAsync()
    {
        // Setting the flag first stops any import still awaiting from raising BusyChanged,
        // re-rendering or publishing.
        _disposed = true;
        // JSDisconnectedException is swallowed because the JS runtime may already be gone when the
        // component is torn down.
        try { await JS.InvokeVoidAsync("milevan.detachFiles", _root); }
        catch (JSDisconnectedException) { }
        _reference?.Dispose();
    }
}

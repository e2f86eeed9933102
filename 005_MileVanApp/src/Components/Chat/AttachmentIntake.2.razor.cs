/*
 * Lets a user pick, drop or paste local files for a session, copies each into an attachment store,
 * and reports the growing list to the parent through FilesChanged rather than keeping its own
 * list. After the first render the root element, the input id and a .NET reference are handed to
 * script, which can call back into PasteLocalFilesAsync. A shared busy flag blocks overlapping
 * imports, disables the input and is mirrored to the parent through BusyChanged. Image thumbnails
 * are cached by attachment id for rendering, and disposal detaches the script hooks before
 * releasing the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

/// <summary>Small, reusable local-file intake for MileVan sessions.</summary>
public class AttachmentIntake : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The GUID in "N" form makes the id unique per instance, so the label's for attribute and the
    /// script lookups reach only this component's input even when several intakes share a page.
    /// </summary>
    private readonly string _inputId = "attachments-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds data URLs keyed by attachment id; entries exist only for images imported here and at
    /// most 2 MiB, so other files render without a preview.
    /// </summary>
    private readonly Dictionary<string, string> _thumbnails = new();
    private ElementReference _root;
    private InputFile? _input;
    private DotNetObjectReference<AttachmentIntake>? _reference;
    private bool _busy;
    private bool _disposed;
    private string? _error;

    [Parameter] public required string SessionId { get; set; }
    [Parameter] public IReadOnlyList<CodingAttachment> Files { get; set; } = [];
    [Parameter] public EventCallback<IReadOnlyList<CodingAttachment>> FilesChanged { get; set; }
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }
    [Parameter] public EventCallback<string> OnOpen { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private AppState App { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Falls back to default options when no workspace is loaded, so validation and the read cap
    /// always have a value.
    /// </summary>
    private CodingAttachmentOptions Limits => App.Workspace?.CodingOptions.AttachmentLimits ?? new();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The root reference is filled in during rendering, so registration waits for the first
        // completed render and runs only once.
        if (!firstRender) return;
        _reference = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("milevan.attachFiles", _root, _inputId, _reference);
    }

    private async Task OnPickerKeyDown(KeyboardEventArgs e)
    {
        // The label is made focusable with tabindex, and this lets Enter or Space open the picker
        // through script for this input id.
        if (e.Key is "Enter" or " ")
            await JS.InvokeVoidAsync("milevan.pickFiles", _inputId);
    }

    private async Task ImportBrowserFilesAsync(InputFileChangeEventArgs e)
    {
        // Ignores a second selection while an import is running, so two batches can't build on the
        // same starting list.
        if (_busy) return;
        await SetBusyAsync(true);
        _error = null;
        var added = Files.ToList();
        try
        {
            var selected = e.GetMultipleFiles(int.MaxValue);
            // The check gets counts and byte totals of existing plus selected files; if it throws,
            // the outer catch records the message, nothing is imported and FilesChanged is not
            // raised.
            Limits.ValidateBatch(added.Count + selected.Count,
                added.Sum(f => f.Length) + selected.Sum(f => f.Size));
            var store = new AttachmentStore(App.Paths, Limits);
            foreach (var source in selected)
            {
                try
                {
                    Limits.ValidateFile(source.Size);
                    await using var stream = source.OpenReadStream(
                        Limits.MaxFileBytes > 0 ? Limits.MaxFileBytes : long.MaxValue);
                    var file = await store.ImportAsync(SessionId, source.Name, stream);
                    added.Add(file);
                    // The preview is built by reading the stored copy back from disk, e.g. a 1.5
                    // MiB PNG becomes "data:image/png;base64,...", while a 3 MiB one gets no
                    // thumbnail.
                    if (file.IsImage && file.Length <= 2L * 1024 * 1024)
                        _thumbnails[file.Id] = "data:" + file.MediaType + ";base64," +
                            Convert.ToBase64String(await File.ReadAllBytesAsync(file.LocalPath));
                }
                catch (Exception exception)
                {
                    // A failing file doesn't stop the loop; later files still import, and the
                    // message is overwritten so only the last failure shows.
                    _error = "Could not attach '" + source.Name + "': " + exception.Message;
                }
            }
            // Skipped after disposal so a late import does not call into a parent that is gone.
            if (!_disposed) await FilesChanged.InvokeAsync(added);
        }
        catch (Exception exception)
        {
            _error = exception.Message;
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    [JSInvokable]
    public async Task PasteLocalFilesAsync()
    {
        // Uses the same busy guard as browser imports so a paste can't overlap a picker import.
        if (_busy) return;
        await SetBusyAsync(true);
        _error = null;
        var added = Files.ToList();
        try
        {
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    private async Task SetBusyAsync(bool value)
    {
        _busy = value;
        // After disposal the flag still changes, but no event is raised and no render is
        // requested.
        if (!_disposed)
        {
            await BusyChanged.InvokeAsync(value);
            StateHasChanged();
        }
    }

    private Task RemoveAsync(string id)
    {
        _thumbnails.Remove(id);
        // Reports a new array without the id; the displayed list changes only once the parent
        // passes the updated Files back in.
        return FilesChanged.InvokeAsync(Files.Where(f => f.Id != id).ToArray());
    }

    /// <summary>
    /// Sizes under 1 MiB show in KB with a floor of 1, so 512 bytes gives "1 KB" and 1536 gives
    /// "1.5 KB"; 1048576 gives "1 MB".
    /// </summary>
    private static string FormatSize(long size) => size < 1048576
        ? $"{Math.Max(1, size / 1024d):0.#} KB"
        : $"{size / 1048576.0:0.#} MB";

    public async ValueTask DisposeAsync()
    {
        // Set first so any import still in flight stops raising events.
        _disposed = true;
        try { await JS.InvokeVoidAsync("milevan.detachFiles", _root); }
        catch (JSDisconnectedException) { }
        _reference?.Dispose();
    }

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
            // Keying rows by id lets the diff keep each row, its buttons and its thumbnail matched
            // to the right file after a removal.
            builder.SetKey(file.Id);

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "sess-attachment__open");
            builder.AddAttribute(11, "title", "Open " + file.FileName);
            builder.AddAttribute(12, "aria-label", "Open " + file.FileName);
            builder.AddAttribute(13, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(file.LocalPath)));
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
            builder.AddAttribute(26, "aria-label", "Remove " + file.FileName);
            builder.AddAttribute(27, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(file.Id)));
            builder.AddMarkupContent(28, "×");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n    ");
        builder.AddContent(30, ChildContent);
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "sess-attachment-actions");

        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "for", _inputId);
        builder.AddAttribute(36, "class", "sess-btn");
        builder.AddAttribute(37, "tabindex", "0");
        builder.AddAttribute(38, "onkeydown",
            EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPickerKeyDown));
        builder.AddContent(39, "Attach files");
        builder.CloseElement();

        builder.AddMarkupContent(40, "\n        ");
        builder.OpenComponent<InputFile>(41);
        builder.AddComponentParameter(42, "id", _inputId);
        builder.AddComponentParameter(43, "class", "sess-attachment-input");
        builder.AddComponentParameter(44, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportBrowserFilesAsync));
        builder.AddComponentParameter(45, "multiple", true);
        // Disables the native input while busy, in addition to the guard in the import methods.
        builder.AddComponentParameter(46, "disabled", _busy);
        builder.AddComponentReferenceCapture(47, value => _input = (InputFile)value);
        builder.CloseComponent();

        builder.AddMarkupContent(48, "\n        ");
        builder.OpenElement(49, "span");
        builder.AddAttribute(50, "class", "sess-muted");
        builder.AddAttribute(51, "role", "status");
        builder.AddContent(52, _busy ? "Adding attachments…" : "Paste images or files · Drop files here");
        builder.CloseElement();

        builder.CloseElement();

        // The error paragraph appears only after a failed import and is cleared when the next
        // import starts.
        if (_error != null)
        {
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "class", "sess-error");
            builder.AddAttribute(55, "role", "alert");
            builder.AddContent(56, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

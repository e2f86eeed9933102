/*
 * Renders a Blazor panel that lists a git working tree's changed files from an IChangesSource and
 * shows one selected file's diff or a host-supplied review view. OnParametersSetAsync starts a
 * refresh only when the Source reference or RefreshToken changes. RefreshAsync reads status on the
 * thread pool, then matches the selected file by path in the new snapshot and reloads its diff
 * through LoadDiffAsync. Two generation counters, _gen for status and _diffGen for diffs, make
 * results from older awaits be dropped. One CancellationTokenSource, replaced on a source change
 * and cancelled on Dispose, stops reads still in flight. BuildRenderTree draws everything from the
 * current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

/// <summary>A read-only git working-tree panel: refresh, per-file list, and a per-file diff.</summary>
public class ChangesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared by reference, so a new source instance resets all state even if it reads the same
    /// working tree.
    /// </summary>
    [Parameter, EditorRequired] public IChangesSource Source { get; set; } = default!;
    [Parameter] public string Title { get; set; } = "Changes";
    [Parameter] public string AriaLabel { get; set; } = "Changes";
    /// <summary>
    /// Only a change in value matters, not its size, so a parent can force a re-read by changing it
    /// to any other number.
    /// </summary>
    [Parameter] public int RefreshToken { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the full file count after each refresh that is still current and not cancelled,
    /// including files hidden by MaxFiles. It receives 0 after an error.
    /// </summary>
    [Parameter] public EventCallback<int> OnCountChanged { get; set; }
    /// <summary>
    /// Passed unchanged to DiffView as its MaxLines parameter.
    /// </summary>
    [Parameter] public int MaxDiffLines { get; set; } = 400;
    /// <summary>
    /// RenderFiles treats values below 1 as 1.
    /// </summary>
    [Parameter] public int MaxFiles { get; set; } = 300;

    /// <summary>Optional content rendered above a selected file's diff.
    /// Rendered above a <see cref="FileReview">FileReview</see> too.</summary>
    [Parameter] public RenderFragment<ChangedFile>? FileActions { get; set; }

    /// <summary>Optional review surface shown in place of the default read-only diff view.
    /// A supplied review view owns the file's surface; without one the default diff is shown.</summary>
    [Parameter] public RenderFragment<ChangedFile>? FileReview { get; set; }

    /// <summary>Whether the panel shows a toggle that collapses it to its header.</summary>
    [Parameter] public bool Collapsible { get; set; }

    /// <summary>The collapsed state; bound when <see cref="CollapsedChanged"/> is supplied,
    /// otherwise only its first value seeds the panel's own state.</summary>
    [Parameter] public bool Collapsed { get; set; }

    /// <summary>
    /// When this has a delegate, IsCollapsed reads Collapsed and the toggle only raises this
    /// callback, so the parent must pass the new value back in.
    /// </summary>
    [Parameter] public EventCallback<bool> CollapsedChanged { get; set; }

    /// <summary>
    /// Used for both the refresh and the close buttons.
    /// </summary>
    [Parameter] public string ButtonClass { get; set; } = "chat-changes__btn";

    /// <summary>
    /// Appended to the fixed "chat-changes" class unless it is blank.
    /// </summary>
    [Parameter] public string Class { get; set; } = "";

    /// <summary>Unmatched markup (e.g. data-testid on a hosted layout).</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    // Only a later change of the bound Source/RefreshToken refreshes again; unrelated
    // re-renders never force a git round-trip.
    private IChangesSource? _lastSource;
    /// <summary>
    /// With _lastSource starting null and Source required, the first parameter pass counts as a
    /// change and triggers the initial refresh.
    /// </summary>
    private int _lastToken = int.MinValue;

    // Dispose cancels in-flight work; re-created when the source changes.
    private CancellationTokenSource _cts = new();

    // Generation guards: a refresh supersedes anything still outstanding, and a cancelled
    // run neither stamps an error nor leaves a stuck Loading flag behind. Diff reads get
    // their own generation so a stale read never blanks the fresh snapshot's row.
    private int _gen;
    /// <summary>
    /// Bumped by every ClearSelection and LoadDiffAsync, so a diff read finishing after either of
    /// them leaves the fields alone.
    /// </summary>
    private int _diffGen;
    /// <summary>
    /// Null with no error means the first status read is still pending, and the list shows
    /// "Loading...".
    /// </summary>
    private ChangesSnapshot? _status;
    private string? _error;
    private ChangedFile? _selected;
    /// <summary>
    /// Null or whitespace makes the pane show the "no textual diff" message.
    /// </summary>
    private string? _diff;
    private string? _diffError;
    private bool _diffTruncated;
    private bool _loading;
    private bool _diffLoading;
    /// <summary>
    /// Used only when CollapsedChanged has no delegate.
    /// </summary>
    private bool _collapsedLocal;
    private bool _collapsedSeeded;

    protected override async Task OnParametersSetAsync()
    {
        // Collapsed is copied once, so later values of it are ignored unless the parameter is
        // bound.
        if (!_collapsedSeeded)
        {
            _collapsedLocal = Collapsed;
            _collapsedSeeded = true;
        }
        // Re-renders that leave both inputs unchanged skip the refresh.
        if (ReferenceEquals(_lastSource, Source) && _lastToken == RefreshToken) return;
        bool sourceChanged = !ReferenceEquals(_lastSource, Source);
        _lastSource = Source;
        _lastToken = RefreshToken;
        if (sourceChanged)
        {
            // A new source is a new working tree: nothing of the old one may linger.
            _cts.Cancel();
            // Work already started holds its own copy of the token and sees the cancellation, so
            // disposing here is done only after Cancel.
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            // Bumping the generation makes an outstanding status read drop its result. Its finally
            // then skips clearing _loading, which is why _loading is reset here.
            _gen++;
            _status = null;
            _error = null;
            _loading = false;
            ClearSelection();
        }
        // RefreshAsync takes its own new generation, so the bump above only retires older runs.
        await RefreshAsync();
    }

    /// <summary>
    /// Also wired to the Refresh button. Each call supersedes any read still running.
    /// </summary>
    public async Task RefreshAsync()
    {
        var source = Source;
        if (source is null) return;
        int gen = ++_gen;
        _loading = true;
        _error = null;
        // Captured now: the token may be superseded and disposed, but must not be
        // re-read after the first await.
        var ct = _cts.Token;
        try
        {
            // If the token is already cancelled, Task.Run does not start the delegate and throws
            // OperationCanceledException. ConfigureAwait(true) resumes on the renderer's context,
            // where the fields are written.
            ChangesSnapshot? snap =
                await Task.Run(() => source.GetStatusAsync(ct), ct).ConfigureAwait(true);
            // A newer refresh or source change owns the fields, so this result is thrown away.
            if (gen != _gen) return;
            // A null snapshot gets a fixed message, otherwise the snapshot's own Error is used. A
            // snapshot carrying an error is never kept, so only the message shows.
            _error = snap is null ? "The working tree status is unavailable." : snap.Error;
            _status = _error is null ? snap : null;
            // A re-check may have moved or emptied the selected file, so the pane follows
            // the fresh snapshot's entry for that path and reloads its diff.
            var selected = _selected;
            if (selected is not null)
            {
                // Entries match by Path alone. If the path is still listed with other fields
                // changed, the new entry replaces the old one; if it is gone, the selection is
                // cleared.
                var updated = _status?.Files.FirstOrDefault(e => e.Path == selected.Path);
                if (updated is null) ClearSelection();
                else
                {
                    _selected = updated;
                    // Awaited inside the try, so _loading stays true and the Refresh button stays
                    // disabled until this diff read returns.
                    await LoadDiffAsync(updated);
                }
            }
        }
        catch (OperationCanceledException) { /* bound to a disposed/superseded token */ return; }
        catch (Exception e)
        {
            // A failure from a superseded run must not overwrite the newer run's state.
            if (gen != _gen) return;
            _error = e.Message;
            _status = null;
            ClearSelection();
        }
        finally
        {
            // Only the current run may clear the flag; a stale run would otherwise end a newer
            // run's loading state early.
            if (gen == _gen) _loading = false;
        }
        // Even a run that finished normally reports no count if its token was cancelled meanwhile.
        if (gen != _gen || ct.IsCancellationRequested) return;
        await OnCountChanged.InvokeAsync(_status?.Files.Count ?? 0);
    }

    // ---- view helpers ---------------------------------------------------

    private string RootClass => string.IsNullOrWhiteSpace(Class) ? "chat-changes" : "chat-changes " + Class;

    /// <summary>
    /// Always false when Collapsible is off, whatever Collapsed says.
    /// </summary>
    private bool IsCollapsed => Collapsible && (CollapsedChanged.HasDelegate ? Collapsed : _collapsedLocal);

    /// <summary>Singular/plural count label shown in the collapsed header.</summary>
    private static string CountLabel(int count) => count switch
    {
        0 => "clean",
        1 => "1 file",
        _ => $"{count} files",
    };

    private async Task SelectAsync(ChangedFile entry)
    {
        // Clicking the already selected row deselects it.
        if (_selected?.Path == entry.Path) { ClearSelection(); return; }
        _selected = entry;

        await LoadDiffAsync(entry);
    }

    /// <summary>
    /// Bumping _diffGen makes any diff read for the old selection drop its result and leave
    /// _diffLoading to whoever owns it now.
    /// </summary>
    private void ClearSelection()
    {
        _diffGen++;
        _selected = null;
        _diff = null;
        _diffError = null;
        _diffTruncated = false;
        _diffLoading = false;
    }

    private async Task LoadDiffAsync(ChangedFile entry)
    {
        // The source is captured here so the delegate below uses this source even if the parameter
        // changes during the await.
        if (Source is not { } source) return;
        // A review view owns the file's surface; no default diff is read for it.
        if (FileReview is not null) return;
        // Each load takes a new generation; a quick second click retires the first read.
        int gen = ++_diffGen;
        _diffLoading = true;
        _diff = null;
        _diffError = null;
        _diffTruncated = false;
        // Forces a render so "Loading diff..." appears before the read is awaited.
        StateHasChanged();
        var ct = _cts.Token;
        try
        {
            var delta = await Task.Run(() => source.GetDiffAsync(entry, ct), ct)
                .ConfigureAwait(true);
            if (gen != _diffGen) return; // a newer selection or refresh owns the fields
            // A second guard: the result is written only if the same path is still selected.
            if (_selected?.Path == entry.Path)
            {
                _diff = delta?.Text;
                // A missing delta counts as not truncated and leaves _diff null, which shows the
                // "no textual diff" message.
                _diffTruncated = delta?.Truncated ?? false;
            }
        }
        catch (OperationCanceledException) { /* disposed / superseded */ }
        catch (Exception)
        {
            if (gen != _diffGen) return;
            _diff = null;
            // The exception's text is not shown; the pane shows a fixed message instead.
            _diffError = "This file's diff could not be read. Refresh to try again.";
        }
        finally
        {
            if (gen == _diffGen) _diffLoading = false;
        }
    }

    private async Task ToggleCollapsedAsync()
    {
        // Computed from the effective state, so it works the same whether the bound parameter or
        // the local field is in use.
        bool next = !IsCollapsed;
        if (CollapsedChanged.HasDelegate) await CollapsedChanged.InvokeAsync(next);
        else _collapsedLocal = next;
    }

    public void Dispose()
    {
        // Outstanding reads see the cancellation and return through their
        // OperationCanceledException handlers without touching state.
        _cts.Cancel();
        _cts.Dispose();
    }

    // ---- markup ---------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddAttribute(2, "aria-label", AriaLabel);
        // Added after class and aria-label, so a matching key in AdditionalAttributes overrides
        // those values.
        builder.AddMultipleAttributes(3, AdditionalAttributes);

        RenderHead(builder);

        // When collapsed, only the header is drawn; the selection and its diff state are kept.
        if (!IsCollapsed)
        {
            RenderFiles(builder);
            if (_selected is { } selected) RenderSelected(builder, selected);
        }

        builder.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "chat-changes__head");

        if (Collapsible)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "chat-changes__toggle");
            builder.AddAttribute(9, "aria-expanded", IsCollapsed ? "false" : "true");
            builder.AddAttribute(10, "aria-label", IsCollapsed ? "Expand changes" : "Collapse changes");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapsedAsync));
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "aria-hidden", "true");
            builder.AddContent(14, IsCollapsed ? "▸" : "▾");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "chat-changes__branch");
        // Branch name and upstream show only when the snapshot has a branch. Otherwise the Title
        // parameter stands in.
        if (_status is { Branch: { } branch } status)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "chat-changes__branch-name");
            builder.AddAttribute(19, "title", status.Upstream);
            builder.AddContent(20, branch);
            builder.CloseElement();
            // For example, Ahead 2 and Behind 0 gives "+2 ahead " followed by an empty part.
            if (status.Ahead > 0 || status.Behind > 0)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "chat-changes__sync");
                builder.AddContent(23, status.Ahead > 0 ? $"+{status.Ahead} ahead" : "");
                builder.AddContent(24, " ");
                builder.AddContent(25, status.Behind > 0 ? $"{status.Behind} behind" : "");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "chat-changes__branch-name");
            builder.AddContent(28, Title);
            builder.CloseElement();
        }
        if (IsCollapsed && _status is { Error: null } collapsedStatus)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "chat-changes__count");
            builder.AddContent(31, CountLabel(collapsedStatus.Files.Count));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", ButtonClass);
        // Disabled during a read. A source change clears _loading, so the button is re-enabled
        // even though the cancelled read never reaches its finally.
        builder.AddAttribute(36, "disabled", _loading);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(38, _loading ? "Refreshing..." : "Refresh");
        builder.CloseElement();

        if (OnClose.HasDelegate)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", ButtonClass);
            builder.AddAttribute(42, "aria-label", "Close changes");
            // The button is drawn only when the host handles closing.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
            builder.AddContent(44, "×");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFiles(RenderTreeBuilder builder)
    {
        // An error replaces the list entirely, and the checks run in this order: error, loading,
        // clean, list.
        if (_error is not null)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "chat-changes__error");
            builder.AddAttribute(47, "role", "alert");
            builder.AddContent(48, _error);
            builder.CloseElement();
            return;
        }
        if (_status is null)
        {
            builder.AddMarkupContent(49, "<div class=\"chat-changes__empty\">Loading...</div>");
            return;
        }
        if (_status.Files.Count == 0)
        {
            builder.AddMarkupContent(50, "<div class=\"chat-changes__empty\">Working tree clean.</div>");
            return;
        }

        // For example, MaxFiles 300 with 320 files draws 300 rows followed by "and 20 more".
        int shown = Math.Max(1, MaxFiles);
        builder.OpenElement(51, "ul");
        builder.AddAttribute(52, "class", "chat-changes__list");
        foreach (var file in _status.Files.Take(shown))
        {
            // Selection is matched by path, so a refreshed entry for the same file stays
            // highlighted.
            bool isSelected = file.Path == _selected?.Path;
            builder.OpenElement(53, "li");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            // The class keeps a trailing space when the row is not selected.
            builder.AddAttribute(56, "class", "chat-changes__file " + (isSelected ? "is-selected" : ""));
            builder.AddAttribute(57, "aria-pressed", isSelected ? "true" : "false");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(file)));
            builder.OpenElement(59, "span");
            // The entry's Kind becomes a modifier class, and its Status text is trimmed before
            // display.
            builder.AddAttribute(60, "class", "chat-changes__code chat-changes__code--" + file.Kind);
            builder.AddContent(61, file.Status.Trim());
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "chat-changes__path");
            builder.AddAttribute(65, "title", file.Path);
            // bdi isolates the path's text direction from the surrounding label.
            builder.OpenElement(66, "bdi");
            builder.AddContent(67, file.Path);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_status.Files.Count > shown)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "chat-changes__more");
            builder.AddAttribute(70, "data-testid", "changes-more");
            builder.AddContent(71, "and ");
            builder.AddContent(72, _status.Files.Count - shown);
            builder.AddContent(73, " more");
            builder.CloseElement();
        }
    }

    private void RenderSelected(RenderTreeBuilder builder, ChangedFile selected)
    {
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "chat-changes__diff");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "chat-changes__diff-title");
        builder.AddContent(78, selected.Path);
        builder.CloseElement();

        // The source path shows only when the entry carries one.
        if (selected.OriginalPath is { } originalPath)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "chat-changes__empty");
            builder.AddContent(81, "Renamed or copied from ");
            builder.OpenElement(82, "bdi");
            builder.AddContent(83, originalPath);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Drawn above both the review view and the default diff.
        if (FileActions is not null) builder.AddContent(84, FileActions(selected));

        // A supplied review view takes precedence. LoadDiffAsync skips reading in that case, so
        // the diff fields stay empty.
        if (FileReview is not null)
        {
            builder.AddContent(85, FileReview(selected));
        }
        else if (_diffLoading)
        {
            builder.AddMarkupContent(86, "<div class=\"chat-changes__empty\">Loading diff...</div>");
        }
        else if (_diffError is not null)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "chat-changes__error");
            builder.AddAttribute(89, "role", "alert");
            builder.AddContent(90, _diffError);
            builder.CloseElement();
        }
        else if (string.IsNullOrWhiteSpace(_diff))
        {
            builder.AddMarkupContent(91, "<div class=\"chat-changes__empty\">No textual diff (untracked or binary file).</div>");
        }
        else
        {
            // DiffView applies its own line limit from MaxDiffLines, separate from the source's
            // truncation flag shown below.
            builder.OpenComponent<DiffView>(92);
            builder.AddComponentParameter(93, "Diff", _diff);
            builder.AddComponentParameter(94, "MaxLines", MaxDiffLines);
            builder.CloseComponent();
            if (_diffTruncated)
            {
                builder.AddMarkupContent(95, "<div class=\"chat-changes__truncated\" data-testid=\"changes-truncated\">The diff was cut at its size limit; the rest is not shown.</div>");
            }
        }

        builder.CloseElement();
    }
}

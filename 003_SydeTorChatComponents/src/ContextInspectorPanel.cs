/*
 * A Blazor panel that shows which sources will go into the next chat message and what context
 * earlier attempts used. When the panel is open, choices are allowed, no selection exists, the
 * draft is not blank and IsCurrent returns true, UpdateRequest creates a cancellable DraftRequest.
 * One background loop in ReadDraftsAsync then waits briefly and asks Source to read that draft,
 * keeping the result only if the request is still live. Unchecking a source does not store state
 * locally; it reports a new excluded-key selection through SelectionChanged, and the parent's
 * Selection parameter then drives what is shown. Dispose cancels any pending read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Agent.Runtime;
namespace SydeTor.Chat.Components;
public class ContextInspectorPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Debounce delay. Each new request waits this long before reading, and replacing the request
    /// cancels the wait, so fast typing triggers a read only after a 250 ms pause.
    /// </summary>
    private static readonly TimeSpan DraftDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Per-instance id that ties the button's aria-controls to the body element, so several panels
    /// on one page get distinct ids.
    /// </summary>
    private readonly string _bodyId = $"chat-context-{Guid.NewGuid():N}";
    /// <summary>
    /// _reading ensures only one ReadDraftsAsync loop runs at a time, _readFailed switches the view
    /// to the retry prompt, and _disposed stops all further work.
    /// </summary>
    private bool _open, _reading, _readFailed, _disposed;
    /// <summary>
    /// The pending draft read, which owns its own cancellation source. It is changed only through
    /// ReplaceRequest, so the previous request is always cancelled.
    /// </summary>
    private DraftRequest? _request;
    /// <summary>
    /// Result of the last successful read for _request. It is cleared whenever the request changes.
    /// </summary>
    private ContextDraftView? _draft;
    [Parameter, EditorRequired] public IContextInspectorSource? Source { get; set; }
    [Parameter, EditorRequired] public Func<bool>? IsCurrent { get; set; }
    [Parameter] public string DraftText { get; set; } = "";
    [Parameter] public string? SelectedModel { get; set; }
    [Parameter] public bool CanChoose { get; set; }
    [Parameter] public ContextInspectorSelection? Selection { get; set; }
    [Parameter] public EventCallback<ContextInspectorSelection?> SelectionChanged { get; set; }
    [Parameter] public IReadOnlyList<ContextAttemptView> Attempts { get; set; } = Array.Empty<ContextAttemptView>();
    [Parameter] public string ButtonClass { get; set; } = "sm-btn sc-btn";
    /// <summary>
    /// A selection needs review when it is flagged, no longer matches the current source and draft
    /// text, or the panel is not current; a null IsCurrent counts as not current. While this holds,
    /// ChooseAsync ignores clicks and the only offered action is clearing the selection.
    /// </summary>
    private bool NeedsReview => Selection is not null &&
        (Selection.RequiresReview || !Selection.Matches(Source, DraftText) || IsCurrent?.Invoke() != true);
    protected override void OnParametersSet() => UpdateRequest();
    private void Toggle() { _open = !_open; UpdateRequest(); }
    /// <summary>
    /// Dropping the request first forces UpdateRequest to build a fresh one; otherwise the
    /// same-source, same-text check would return early and keep the failed request.
    /// </summary>
    private void Retry() { ReplaceRequest(null); UpdateRequest(); }
    private void UpdateRequest()
    {
        var text = DraftText;
        // If any of these conditions holds, any read in progress is cancelled and the read draft
        // is cleared. With a Selection present, the shown draft comes from Selection.Draft
        // instead.
        if (_disposed || !_open || !CanChoose || Selection is not null || string.IsNullOrWhiteSpace(text) ||
            IsCurrent?.Invoke() != true)
        {
            ReplaceRequest(null); return;
        }
        var existing = _request;
        // Source is compared by reference and text by string equality. Unchanged inputs keep the
        // read in flight and any result it already has.
        if (existing is not null && ReferenceEquals(existing.Source, Source) && existing.Text == text) return;
        ReplaceRequest(new(Source!, text));
        // If a loop is already running, it picks up the new request on its next pass, because
        // cancelling the old token throws out of its delay or read.
        if (!_reading) _ = ReadDraftsAsync();
    }
    private void ReplaceRequest(DraftRequest? request)
    {
        // Passing the current request does nothing, so its token is not cancelled by mistake.
        if (ReferenceEquals(_request, request)) return;
        var previous = _request;
        _request = request;
        // The old request is disposed only after the swap, so when its cancellation resumes
        // ReadDraftsAsync, IsLive already sees a different _request and moves on.
        previous?.Dispose();
        _draft = null;
        _readFailed = false;
    }
    private async Task ReadDraftsAsync()
    {
        _reading = true;
        try
        {
            // Each pass works on a snapshot of _request. The loop ends when the request is cleared
            // or after a live result or failure is recorded.
            while (_request is { } request)
            {
                try
                {
                    // A cancelled token throws here. The catch sees the request is no longer live
                    // and continues with the replacement, if there is one.
                    await Task.Delay(DraftDelay, request.Token);
                    if (!IsLive(request)) continue;
                    // Task.Run moves the read off the calling context. The result is thrown away
                    // if the request went stale while it was reading.
                    var draft = await Task.Run(() => request.Source.ReadDraftAsync(request.Text, request.Token), request.Token);
                    if (!IsLive(request)) continue;
                    // Returning ends the loop. A later request starts a new loop because _reading
                    // is reset in the outer finally.
                    _draft = draft; StateHasChanged(); return;
                }
                catch (Exception)
                {
                    // Failures of stale requests, including cancellations, are ignored; only a
                    // failure of the live request shows the retry prompt.
                    if (!IsLive(request)) continue;
                    _readFailed = true; StateHasChanged(); return;
                }
                finally { if (ReferenceEquals(_request, request) && !IsLive(request)) ReplaceRequest(null); }
            }
        }
        finally { _reading = false; }
    }
    /// <summary>
    /// Every condition must hold. A null IsCurrent makes the request dead.
    /// </summary>
    private bool IsLive(DraftRequest request) => !_disposed && _open && !request.Token.IsCancellationRequested &&
        ReferenceEquals(_request, request) && ReferenceEquals(Source, request.Source) && IsCurrent?.Invoke() == true;
    private Task ChooseAsync(ContextDraftView shown, string key, bool included)
    {
        // shown is the draft the clicked checkbox was rendered from. If the displayed draft
        // differs by the != comparison, the click belongs to an older list and is dropped.
        if (_disposed || !_open || !CanChoose || NeedsReview || IsCurrent?.Invoke() != true || (Selection?.Draft ?? _draft) != shown)
            return Task.CompletedTask;
        var excluded = (IEnumerable<string>?)Selection?.ExcludedKeys ?? Array.Empty<string>();
        // Starts from the current exclusions in an ordinal set, so duplicate keys collapse. For
        // example, with excluded {"a"}, unchecking "b" gives {"a","b"}, and re-checking "a" then
        // gives {"b"}.
        var next = excluded.ToHashSet(StringComparer.Ordinal);
        if (included) next.Remove(key); else next.Add(key);
        // An empty set is reported as null, so no omissions means no selection at all. Otherwise
        // the new selection captures the current source, text and shown draft.
        return SelectionChanged.InvokeAsync(next.Count == 0 ? null :
            new(Source!, DraftText, shown, Array.AsReadOnly(next.ToArray()), false));
    }
    /// <summary>
    /// A source without a label falls back to its Kind.
    /// </summary>
    private static string SourceName(ContextSourceView source) => source.Label ?? source.Kind;
    private static string SourceDetail(ContextSourceView source)
    {
        var range = source.StartLine is { } startLine
            && source.EndLine is { } endLine
            ? source.StartColumn is { } startColumn && source.EndColumn is { } endColumn
                ? $" · Range {startLine}:{startColumn}–{endLine}:{endColumn}"
                : startLine == endLine ? $" · Line {startLine}" : $" · Lines {startLine}–{endLine}"
            : "";
        // Counts of zero or below are left out. N0 adds group separators according to the current
        // culture.
        var size = source.Characters > 0 ? $" · {source.Characters:N0} characters" : "";
        return source.Decision + range + size;
    }
    public void Dispose()
    {
        // The flag is set first so IsLive fails inside any running loop, and then the request's
        // token is cancelled.
        _disposed = true; ReplaceRequest(null);
    }
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames between
        // renders; gaps are harmless, but each site keeps its own number.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "context-inspector");
        builder.AddAttribute(2, "aria-label", "Message context");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", ButtonClass);
        builder.AddAttribute(7, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(8, "aria-controls", _bodyId);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddContent(11, "Context");
        // The review warning takes priority over the omitted count in the button badge.
        if (NeedsReview)
        {
            builder.AddMarkupContent(12, "<span> · Review source choices</span>");
        }
        else if (Selection is { } selection)
        {
            builder.OpenElement(13, "span");
            builder.AddContent(15, " · ");
            builder.AddContent(16, selection.ExcludedKeys.Count);
            builder.AddContent(17, " omitted");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "id", _bodyId);
        builder.AddAttribute(21, "class", "context-inspector__body");
        // The body stays in the DOM and only toggles hidden. Its contents are built only while
        // open, so a closed panel holds an empty region.
        builder.AddAttribute(22, "hidden", !_open);
        builder.AddAttribute(23, "tabindex", "0");
        builder.AddAttribute(24, "role", "region");
        builder.AddAttribute(25, "aria-label", "Context details");
        if (_open)
        {
            RenderNextMessage(builder);
            RenderAttempts(builder);
        }
        builder.CloseElement();
        builder.CloseElement();
    }
    private void RenderNextMessage(RenderTreeBuilder builder)
    {
        builder.OpenElement(27, "section");
        builder.AddAttribute(28, "aria-label", "Sources for the next message");
        builder.AddMarkupContent(30, "<h3>Next message</h3>");
        if (!string.IsNullOrWhiteSpace(SelectedModel))
        {
            builder.OpenElement(31, "p");
            builder.AddContent(33, "Selected model · ");
            builder.OpenElement(34, "bdi");
            builder.AddContent(36, SelectedModel);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (NeedsReview)
        {
            builder.AddMarkupContent(37, "<p role=\"alert\">The source choices need a fresh review before sending.</p>");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", ButtonClass);
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SelectionChanged.InvokeAsync(null)));
            builder.AddContent(43, "Clear omissions and recheck");
            builder.CloseElement();
        }
        else
        {
            // This notice appears when a selection exists or the freshly read draft has at least
            // one source that can be chosen.
            if (Selection is not null || _draft?.Sources.Any(source => source.Key is not null) == true)
                builder.AddMarkupContent(44, "<p>These choices apply to this draft when sent directly. Earlier messages may still contain the same material.</p>");
            if (Selection is not null && !CanChoose)
                builder.AddMarkupContent(45, "<p role=\"status\">Send this draft with its choices when the current task is idle.</p>");
            // A failed read replaces the source list with a retry button that calls Retry.
            if (_readFailed)
            {
                builder.AddMarkupContent(46, "<p role=\"alert\">The draft sources could not be checked.</p>");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "type", "button");
                builder.AddAttribute(49, "class", ButtonClass);
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                builder.AddContent(52, "Check again");
                builder.CloseElement();
            }
            else
            {
                // The selection's stored draft wins over a fresh read, so the list matches the
                // choices being kept.
                var shown = Selection?.Draft ?? _draft;
                if (shown is not null)
                {
                    if (shown.Sources.Count == 0)
                    {
                        builder.AddMarkupContent(53, "<p>No file or editor sources found for this draft.</p>");
                    }
                    else
                    {
                        builder.OpenElement(54, "ul");
                        builder.AddAttribute(55, "aria-label", "Draft sources");
                        foreach (var source in shown.Sources)
                            RenderDraftSource(builder, shown, source);
                        builder.CloseElement();
                    }
                }
                else if (_request is not null)
                {
                    builder.AddMarkupContent(78, "<p role=\"status\">Checking draft sources…</p>");
                }
                else
                {
                    builder.OpenElement(79, "p");
                    builder.AddContent(81, CanChoose
                        ? "Type a message with file or editor references to review its sources."
                        : "Source choices are available for a direct message when the task is idle.");
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();
    }
    private void RenderDraftSource(RenderTreeBuilder builder, ContextDraftView shown, ContextSourceView source)
    {
        // Sources without a key cannot be excluded, and with no selection every source is
        // included. Otherwise a source is included unless its key is in the excluded set, compared
        // ordinally.
        var included = source.Key is null || Selection is null ||
            !Selection.ExcludedKeys.Contains(source.Key, StringComparer.Ordinal);
        builder.OpenElement(57, "li");
        var key = source.Key;
        // Only sources with both a key and a label get a checkbox; the rest show their name,
        // falling back to Kind.
        if (key is not null && source.Label is not null)
        {
            builder.OpenElement(59, "label");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "type", "checkbox");
            builder.AddAttribute(63, "checked", included);
            builder.AddAttribute(64, "disabled", !CanChoose);
            // key is captured as a non-null local for the handler. ChooseAsync repeats its own
            // checks, so the disabled attribute is not the only guard.
            builder.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                args => ChooseAsync(shown, key, args.Value is true)));
            builder.CloseElement();
            builder.AddContent(67, " Include ");
            builder.OpenElement(68, "bdi");
            builder.AddContent(70, source.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(71, "span");
            builder.AddContent(73, SourceName(source));
            builder.CloseElement();
        }
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "context-inspector__metadata");
        // An omitted source shows this note instead of its range and size.
        builder.AddContent(77, included ? SourceDetail(source) : "Omitted for this message");
        builder.CloseElement();
        builder.CloseElement();
    }
    private void RenderAttempts(RenderTreeBuilder builder)
    {
        builder.OpenElement(83, "section");
        builder.AddAttribute(84, "aria-label", "Observed attempts");
        builder.AddMarkupContent(86, "<h3>Observed attempts</h3>");
        if (Attempts.Count == 0)
            builder.AddMarkupContent(87, "<p>No attempt context recorded yet.</p>");
        foreach (var attempt in Attempts)
        {
            builder.OpenElement(88, "details");
            // Only attempts whose Id equals the first attempt's Id start expanded. Using the Id as
            // the key keeps each details element, and whether the user opened it, tied to its
            // attempt across re-renders, so Ids must be unique within the list.
            builder.AddAttribute(89, "open", attempt.Id == Attempts[0].Id);
            builder.SetKey(attempt.Id);
            builder.OpenElement(91, "summary");
            builder.AddContent(93, "Turn ");
            builder.AddContent(94, attempt.Turn);
            builder.AddContent(95, ", attempt ");
            builder.AddContent(96, attempt.Attempt);
            builder.AddContent(97, " · ");
            builder.OpenElement(98, "bdi");
            builder.AddContent(100, attempt.Lane);
            builder.CloseElement();
            builder.AddContent(101, " · ");
            builder.AddContent(102, attempt.State);
            builder.CloseElement();
            // For native attempts, the panel says it cannot know the internal context used.
            if (attempt.Native)
                builder.AddMarkupContent(103, "<p>The CLI’s internal context and token budget are unknown.</p>");
            if (attempt.Sources.Count > 0)
            {
                builder.OpenElement(104, "details");
                builder.AddMarkupContent(106, "<summary>Initial sources assembled by the app</summary>");
                builder.OpenElement(107, "ol");
                builder.AddAttribute(108, "aria-label", "Observed source decisions in assembly order");
                foreach (var source in attempt.Sources)
                {
                    builder.OpenElement(110, "li");
                    builder.OpenElement(112, "bdi");
                    builder.AddContent(114, SourceName(source));
                    builder.CloseElement();
                    builder.OpenElement(115, "span");
                    builder.AddAttribute(116, "class", "context-inspector__metadata");
                    builder.AddContent(118, SourceDetail(source));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var check in attempt.Preflights)
            {
                builder.OpenElement(119, "p");
                builder.AddMarkupContent(121, "<strong>Context check</strong> · ");
                builder.OpenElement(122, "bdi");
                builder.AddContent(124, check.Model ?? "Model unknown");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(126, "p");
                builder.AddAttribute(127, "class", "context-inspector__metadata");
                builder.AddContent(129, "Estimated ");
                builder.AddContent(130, check.EstimatedTokens.ToString("N0"));
                builder.AddContent(131, " tokens · ");
                builder.AddContent(132, check.WindowTokens is { } window
                    ? $"{window:N0} token window"
                    : "Context window unknown");
                builder.AddContent(133, " · ");
                builder.AddContent(134, check.Decision);
                builder.CloseElement();
            }
            // Only checks that name a provider feed the route list, de-duplicated by (Provider,
            // Model) tuple equality.
            if (attempt.Preflights.Any(check => check.Provider is not null))
            {
                builder.OpenElement(135, "details");
                builder.AddMarkupContent(137, "<summary>Technical route details</summary>");
                builder.OpenElement(138, "ul");
                var routes = attempt.Preflights
                    .Where(check => check.Provider is not null)
                    .Select(check => (check.Provider, check.Model))
                    .Distinct();
                foreach (var (provider, model) in routes)
                {
                    builder.OpenElement(140, "li");
                    builder.OpenElement(142, "code");
                    builder.AddContent(144, provider);
                    builder.CloseElement();
                    builder.AddContent(145, " · ");
                    builder.OpenElement(146, "bdi");
                    builder.AddContent(148, model ?? "Model unknown");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // Native attempts already carry their own note, so "unavailable" appears only for
            // non-native attempts that have no checks.
            if (!attempt.Native && attempt.Preflights.Count == 0)
                builder.AddMarkupContent(149, "<p>Context check unavailable.</p>");
            foreach (var compaction in attempt.Compactions)
            {
                builder.OpenElement(150, "p");
                builder.OpenElement(152, "strong");
                // Compactions that left the context unchanged are still listed along with their
                // before and after counts.
                builder.AddContent(154, compaction.Applied ? "Context compacted" : "Compaction left context unchanged");
                builder.CloseElement();
                builder.AddContent(155, " · ");
                builder.AddContent(156, compaction.Reason);
                builder.CloseElement();
                builder.OpenElement(158, "p");
                builder.AddAttribute(159, "class", "context-inspector__metadata");
                builder.AddContent(161, compaction.BeforeCharacters.ToString("N0"));
                builder.AddContent(162, " → ");
                builder.AddContent(163, compaction.AfterCharacters.ToString("N0"));
                builder.AddContent(164, " characters");
                builder.CloseElement();
            }
            foreach (var reduction in attempt.Reductions)
            {
                builder.OpenElement(165, "p");
                builder.OpenElement(167, "strong");
                builder.AddContent(169, reduction.Operation);
                builder.CloseElement();
                // Each optional figure is shown only when it has a value.
                if (reduction.CharactersRemoved is { } removed)
                {
                    builder.OpenElement(170, "span");
                    builder.AddContent(172, " · ");
                    builder.AddContent(173, removed.ToString("N0"));
                    builder.AddContent(174, " characters removed");
                    builder.CloseElement();
                }
                if (reduction.MessageLimit is { } limit)
                {
                    builder.OpenElement(175, "span");
                    builder.AddContent(177, " · ");
                    builder.AddContent(178, limit.ToString("N0"));
                    builder.AddContent(179, " message limit");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
    /// <summary>
    /// Pairs a source and draft text with its own cancellation source. Dispose cancels and then
    /// disposes it, so a pending delay or read sees cancellation.
    /// </summary>
    private sealed class DraftRequest : IDisposable
    {
        private readonly CancellationTokenSource _cancel = new();
        public DraftRequest(IContextInspectorSource source, string text)
        {
            Source = source;
            Text = text;
            // The token is captured at construction so IsLive can still check it after Dispose,
            // without reading Token from a disposed source.
            Token = _cancel.Token;
        }
        public IContextInspectorSource Source { get; }
        public string Text { get; }
        public CancellationToken Token { get; }
        public void Dispose()
        {
            _cancel.Cancel();
            _cancel.Dispose();
        }
    }
}

/*
 * Splits a Markdown document into pages of about PageCharacters characters with MarkdownPages and
 * renders one page at a time to HTML. A parameter change clears the page list and calls
 * ShowPageAsync with rebuild, which builds the pages on the thread pool and shows page one.
 * Previous, Next and Go call ShowPageAsync without rebuild and reuse _pages. Each call cancels the
 * previous token source and bumps _generation, and results are kept only while that generation is
 * current and the component is alive. _enhance asks the next OnAfterRenderAsync to add code-block
 * enhancements once.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// Reads a whole Markdown document one bounded page at a time, with previous/next buttons and a
/// page number to jump to.
/// </summary>
public class PagedMarkdownView : ComponentBase, IDisposable
{
    /// <summary>
    /// _source, _options and _pageCharacters record the parameters the current page list was built
    /// from, for change detection.
    /// </summary>
    private string? _source;
    private ChatMarkdownOptions? _options;
    private int _pageCharacters;
    /// <summary>
    /// Empty until a rebuild completes; its count decides whether the navigation controls render.
    /// </summary>
    private IReadOnlyList<MarkdownPages.Page> _pages = Array.Empty<MarkdownPages.Page>();
    /// <summary>
    /// _page is zero-based, and _requestedPage is the one-based value bound to the page input.
    /// </summary>
    private int _page;
    private int _requestedPage = 1;
    private string? _error;
    private string _html = "";
    private bool _loading;
    private bool _enhance;
    private ElementReference _element;
    /// <summary>
    /// Incremented by every ShowPageAsync and by Dispose; a finished task whose captured number
    /// differs is discarded.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private CancellationTokenSource? _renderCancellation;

    [Microsoft.AspNetCore.Components.Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The complete Markdown document.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string? Markdown { get; set; }

    /// <summary>Extra CSS classes for the outer element.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string? Class { get; set; }

    /// <summary>Same rendering options as ordinary Chat Markdown.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public ChatMarkdownOptions? Options { get; set; }

    /// <summary>The character budget of one page.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public int PageCharacters { get; set; } = 24_000;

    protected override Task OnParametersSetAsync()
    {
        // Markdown is compared by reference, so an equal string in a new instance still triggers a
        // rebuild.
        if (ReferenceEquals(_source, Markdown) && Equals(_options, Options)
            && _pageCharacters == PageCharacters)
        {
            return Task.CompletedTask;
        }
        _source = Markdown;
        _options = Options;
        _pageCharacters = PageCharacters;
        // Clearing the list hides the controls while the rebuild runs.
        _pages = Array.Empty<MarkdownPages.Page>();
        return ShowPageAsync(0, rebuild: true);
    }

    private Task GoAsync()
    {
        // E.g. with 3 pages, entering 5 sets "Choose a page from 1 to 3." and keeps the current
        // page.
        if (_requestedPage < 1 || _requestedPage > _pages.Count)
        {
            _error = $"Choose a page from 1 to {_pages.Count}.";
            return Task.CompletedTask;
        }
        return ShowPageAsync(_requestedPage - 1, rebuild: false);
    }

    private async Task ShowPageAsync(int page, bool rebuild = false)
    {
        // Paging and rendering run on the thread pool; the generation number discards the
        // results of any request that a newer one has superseded.
        if (_disposed) return;

        // The previous call keeps its captured token, so cancelling here ends its work even though
        // the source is disposed next.
        _renderCancellation?.Cancel();
        _renderCancellation?.Dispose();
        var renderCancellation = _renderCancellation = new CancellationTokenSource();
        var cancellation = renderCancellation.Token;
        // Fields are copied to locals so the thread-pool lambda never reads state that a newer
        // call may change.
        var generation = ++_generation;
        var source = _source ?? "";
        var options = _options;
        var pageCharacters = _pageCharacters;
        var pages = _pages;
        // State is set before the await, so the first render shows the loading notice and the
        // input already holds the target page.
        _loading = true;
        _error = null;
        _html = "";
        _page = page;
        _requestedPage = page + 1;
        try
        {
            var rendered = await Task.Run(() =>
            {
                if (rebuild)
                {
                    pages = MarkdownPages.Create(source, pageCharacters, cancellation);
                }
                cancellation.ThrowIfCancellationRequested();
                // page indexes the list directly. GoAsync range-checks it, and the Previous and
                // Next buttons render only when that neighbour exists.
                var html = ChatMarkdown.ToHtml(pages[page].Read(source), options);
                cancellation.ThrowIfCancellationRequested();
                return html;
            }, cancellation);
            // A superseded call returns without touching _loading, because the newer call now owns
            // it.
            if (_disposed || generation != _generation) return;
            _pages = pages;
            _html = rendered;
            _enhance = (options ?? ChatMarkdownOptions.Default).DecorateBlocks
                && _html.Contains("<pre class=\"chat-code\">", StringComparison.Ordinal);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally { if (!_disposed && generation == _generation) _loading = false; }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The disposed check stops a pending enhancement from calling into script after teardown.
        if (!_enhance || _disposed) return;
        _enhance = false;
        await ChatJs.InvokeVoidAsync(JS, "enhanceCodeBlocks", _element);
    }

    public void Dispose()
    {
        _disposed = true;
        // Bumping the generation makes any task still running fail its check in ShowPageAsync.
        _generation++;
        _renderCancellation?.Cancel();
        _renderCancellation?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "chat-md chat-paged-markdown " + Class);
        builder.AddAttribute(2, "aria-label", "Document reader");
        builder.AddAttribute(3, "aria-busy", _loading.ToString().ToLowerInvariant());

        // Navigation renders only for documents split into more than one page.
        if (_pages.Count > 1)
        {
            builder.OpenElement(4, "nav");
            builder.AddAttribute(5, "class", "chat-paged-markdown__controls");
            builder.AddAttribute(6, "aria-label", "Document pages");

            if (_page > 0)
            {
                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "type", "button");
                // The lambda reads _page at click time, so it steps from the page on screen.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPageAsync(_page - 1, rebuild: false)));
                builder.AddContent(10, "Previous page");
                builder.CloseElement();
            }

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "role", "status");
            builder.AddContent(13, "Page ");
            builder.AddContent(14, _page + 1);
            builder.AddContent(15, " of ");
            builder.AddContent(16, _pages.Count);
            builder.CloseElement();

            if (_page + 1 < _pages.Count)
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPageAsync(_page + 1, rebuild: false)));
                builder.AddContent(20, "Next page");
                builder.CloseElement();
            }

            builder.OpenElement(21, "label");
            builder.AddContent(22, "Go to page ");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "number");
            builder.AddAttribute(25, "min", "1");
            builder.AddAttribute(26, "max", _pages.Count);
            // The input is bound by hand: invariant-culture formatting out, a binder writing
            // _requestedPage on change, and SetUpdatesAttributeName so the renderer knows the
            // browser edits value.
            builder.AddAttribute(27, "value", BindConverter.FormatValue(_requestedPage, CultureInfo.InvariantCulture));
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => _requestedPage = value, _requestedPage, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n            ");

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            // Go validates _requestedPage before loading anything.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoAsync));
            builder.AddContent(33, "Go");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(34, "\n        ");
            builder.AddMarkupContent(35, "<p class=\"chat-paged-markdown__hint\">The entire document is available across these pages.</p>");
        }

        if (_error != null)
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "role", "alert");
            builder.AddContent(38, _error);
            builder.CloseElement();
        }

        // While loading, the body div is absent, so _element is captured again only once content
        // is present for the enhancement call.
        if (_loading)
        {
            builder.AddMarkupContent(39, "<p role=\"status\">Opening page…</p>");
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "chat-paged-markdown__body");
            builder.AddElementReferenceCapture(42, value => _element = value);
            builder.AddContent(43, new MarkupString(_html));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

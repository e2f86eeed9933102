using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// Renders a markdown string to HTML, with copy-buttons on code blocks added afterwards by a
/// JavaScript call scoped to this component's own element.
///
/// When an <see cref="IChatLinkVerifier"/> is registered, links in the HTML are verified before
/// anything is shown.
/// </summary>
public class MarkdownView : ComponentBase, IDisposable
{
    private ElementReference _element;
    private string _html = string.Empty;
    private string? _renderedSource;
    private ChatMarkdownOptions? _renderedOptions;
    private bool _enhance;
    private CancellationTokenSource? _linkCheck;

    [Microsoft.AspNetCore.Components.Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Supplies the optional <see cref="IChatLinkVerifier"/>.</summary>
    [Microsoft.AspNetCore.Components.Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>The raw markdown text to render.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string? Markdown { get; set; }

    /// <summary>Optional extra CSS classes for the outer element, joined after <see cref="RootClass"/>.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string? Class { get; set; }

    /// <summary>Rendering options. Null uses <see cref="ChatMarkdownOptions.Default"/> for block decoration.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public ChatMarkdownOptions? Options { get; set; }

    /// <summary>
    /// Blank values are dropped and the rest trimmed, so RootClass "chat-md" with Class " wide "
    /// gives "chat-md wide" and null Class gives "chat-md".
    /// </summary>
    private string RootClassAttribute => string.Join(
        ' ',
        new[] { RootClass, Class }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()));

    /// <summary>
    /// The base CSS class of the outer element.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public string RootClass { get; set; } = "chat-md";

    protected override async Task OnParametersSetAsync()
    {
        // Rerendering with the same text and options must not rerun link verification.
        if (string.Equals(Markdown, _renderedSource, StringComparison.Ordinal)
            && object.Equals(Options, _renderedOptions))
        {
            return;
        }

        _renderedSource = Markdown;
        _renderedOptions = Options;
        // A check still running for older text is cancelled so its result cannot replace this one.
        _linkCheck?.Cancel();
        var html = ChatMarkdown.ToHtml(Markdown, Options);
        // Verification runs only when a verifier is registered and the HTML holds an anchor tag,
        // matched case-insensitively.
        if (Services.GetService(typeof(IChatLinkVerifier)) is IChatLinkVerifier verifier
            && html.Contains("<a ", StringComparison.OrdinalIgnoreCase))
        {
            // The source is disposed when this method ends; _linkCheck is cleared in finally only
            // if it still points here, so a newer check keeps its reference.
            using var check = new CancellationTokenSource();
            _linkCheck = check;
            _html = string.Empty; // Never show an unverified link while the check runs.
            try
            {
                html = await ChatMarkdown.VerifyLinksAsync(html, verifier, check.Token);
                // A check that finished after being superseded is still discarded.
                if (check.IsCancellationRequested) return;
            }
            catch (OperationCanceledException) when (check.IsCancellationRequested)
            {
                return; // Superseded text must not overwrite the newer response.
            }
            finally { if (_linkCheck == check) _linkCheck = null; }
        }

        _html = html;
        // Script enhancement is requested only when blocks are decorated and the exact chat-code
        // pre tag appears in the HTML.
        _enhance = (Options ?? ChatMarkdownOptions.Default).DecorateBlocks
                   && _html.Contains("<pre class=\"chat-code\">", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cancels an in-flight link verification, so a component that is gone does not keep
    /// waiting on it.
    /// </summary>
    public void Dispose() => _linkCheck?.Cancel();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_enhance) return;
        // One-shot per render cycle: the flag clears now, before the (awaited, but re-entrant)
        // interop call, so a render triggered mid-await cannot invoke this again.
        _enhance = false;
        // The element reference limits the script to this component's own output.
        await ChatJs.InvokeVoidAsync(JS, "enhanceCodeBlocks", _element);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClassAttribute);
        builder.AddElementReferenceCapture(2, value => _element = value);
        // The HTML is inserted as raw markup; it comes only from ChatMarkdown and, when a verifier
        // exists, its checked output.
        builder.AddContent(3, new MarkupString(_html));
        builder.CloseElement();
    }
}

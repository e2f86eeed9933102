/*
 * Turns a unified diff string into rows of styled spans. OnParametersSet reparses through
 * UnifiedDiff only when the Diff text changes by ordinal comparison, caching the DiffLine list in
 * _lines. BuildRenderTree then emits at most MaxLines rows, each with a sign hidden from screen
 * readers and the line text, followed by a count of the rows left out.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SydeTor.Chat.Components;

/// <summary>
/// Renders a unified diff as distinguishable added/removed lines.
///
/// Parsing lives in <see cref="UnifiedDiff"/>. Output is bounded by MaxLines: lines past it are
/// replaced by a count of the remaining lines.
/// </summary>
public class DiffView : ComponentBase
{
    /// <summary>
    /// This is the text _lines was parsed from. Both start null, so a first render with a null Diff
    /// skips parsing and renders nothing.
    /// </summary>
    private string? _parsedFrom;
    private IReadOnlyList<DiffLine> _lines = Array.Empty<DiffLine>();

    [Microsoft.AspNetCore.Components.Parameter] public string? Diff { get; set; }

    /// <summary>Lines past this are summarized, because a thousand-line diff in one block is unreadable anyway.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public int MaxLines { get; set; } = 400;

    protected override void OnParametersSet()
    {
        if (!string.Equals(Diff, _parsedFrom, StringComparison.Ordinal))
        {
            _parsedFrom = Diff;
            _lines = UnifiedDiff.Parse(Diff);
        }
        // Clamps non-positive values so Take yields at least one row; e.g. 0 or -5 becomes 1.
        if (MaxLines < 1) MaxLines = 1;
    }

    /// <summary>
    /// Context lines and any other kind fall through to the context class.
    /// </summary>
    private static string ClassFor(DiffLineKind kind) => kind switch
    {
        DiffLineKind.Add => "chat-diff__add",
        DiffLineKind.Delete => "chat-diff__del",
        DiffLineKind.Hunk => "chat-diff__hunk",
        DiffLineKind.Meta => "chat-diff__meta",
        _ => "chat-diff__ctx",
    };

    /// <summary>
    /// Hunk, meta and context rows get a space so their text lines up with signed rows.
    /// </summary>
    private static string SignFor(DiffLineKind kind) => kind switch
    {
        DiffLineKind.Add => "+",
        DiffLineKind.Delete => "-",
        _ => " ",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty parse renders no wrapper at all.
        if (_lines.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-diff");
        builder.AddAttribute(2, "role", "figure");
        builder.AddAttribute(3, "aria-label", "Diff");
        foreach (var line in _lines.Take(MaxLines))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "chat-diff__row " + ClassFor(line.Kind));

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "chat-diff__sign");
            builder.AddAttribute(8, "aria-hidden", "true");
            builder.AddContent(9, SignFor(line.Kind));
            builder.CloseElement();

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "chat-diff__text");
            builder.AddContent(12, line.Text);
            builder.CloseElement();

            builder.CloseElement();
        }

        // E.g. 450 parsed lines with MaxLines 400 gives 400 rows, then "… 50 more lines".
        if (_lines.Count > MaxLines)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "chat-diff__more");
            builder.AddMarkupContent(15, "… ");
            builder.AddContent(16, _lines.Count - MaxLines);
            builder.AddContent(17, " more lines");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

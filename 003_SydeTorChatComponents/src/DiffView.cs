using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

/// <summary>
/// A unified diff in the chat's voice (ADR-0020): each row is classed by its kind so the
/// shared kit stylesheet can tint it. Text is rendered escaped, never as HTML. Very large
/// diffs cap at <see cref="MaxLines"/> rows with a truncation note — a diff larger than
/// that is work for a human elsewhere, not a chat message.
/// </summary>
public class DiffView : ComponentBase
{
    private IReadOnlyList<DiffLine> _lines = Array.Empty<DiffLine>();
    private string? _parsedFrom;

    /// <summary>The raw unified diff text the agent's review step produced.</summary>
    [Parameter] public string? Diff { get; set; }

    /// <summary>Rendered rows before the truncation note takes over.</summary>
    [Parameter] public int MaxLines { get; set; } = 400;

    protected override void OnParametersSet()
    {
        // Only a changed string re-parses; streamed re-renders cost nothing here.
        if (!string.Equals(Diff, _parsedFrom, StringComparison.Ordinal))
        {
            _parsedFrom = Diff;
            _lines = UnifiedDiff.Parse(Diff);
        }

        // Values below one are clamped to one, so at least one row shows and the remaining count
        // stays positive.
        if (MaxLines < 1) MaxLines = 1;
    }

    private static string ClassFor(DiffLineKind kind) => kind switch
    {
        DiffLineKind.Add => "chat-diff__add",
        DiffLineKind.Delete => "chat-diff__del",
        DiffLineKind.Hunk => "chat-diff__hunk",
        DiffLineKind.Meta => "chat-diff__meta",
        _ => "chat-diff__ctx",
    };

    private static string SignFor(DiffLineKind kind) => kind switch
    {
        DiffLineKind.Add => "+",
        DiffLineKind.Delete => "-",
        _ => " ",
    };

    //
    // Static markup only: every interpolated value renders escaped (ADR-0020, generic OWASP 5).
    //
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // An empty parse, including a null diff, renders no container at all.
        if (_lines.Count == 0) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "chat-diff");
        __builder.AddAttribute(2, "role", "figure");
        __builder.AddAttribute(3, "aria-label", "Diff");
        // Rows beyond MaxLines are skipped but still counted: 450 parsed lines with the default
        // 400 show 400 rows and a "… 50 more lines" note.
        foreach (var row in _lines.Take(MaxLines))
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "chat-diff__row " + ClassFor(row.Kind));
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "chat-diff__sign");
            __builder.AddAttribute(8, "aria-hidden", "true");
            // Only added and deleted rows get a visible sign; context, hunk and meta rows get a
            // space so text columns line up.
            __builder.AddContent(9, SignFor(row.Kind));
            __builder.CloseElement();
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "chat-diff__text");
            // Row text goes through AddContent, which escapes it, so diff content containing
            // markup shows as text.
            __builder.AddContent(12, row.Text);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_lines.Count > MaxLines)
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "chat-diff__more");
            __builder.AddMarkupContent(15, "… ");
            __builder.AddContent(16, _lines.Count - MaxLines);
            __builder.AddContent(17, " more lines");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}

/*
 * Renders a modal dialog for one stored side-by-side comparison. It shows a header with copy and
 * close actions, the prompt, a statistics table comparing the Left and Right panes metric by
 * metric, both answers, and optional continuation buttons. BuildRenderTree reads the Record
 * parameter once and passes each pane snapshot to static formatters. These turn raw counts,
 * durations and nullable flags into display strings and Left-minus-Right deltas, with Right as the
 * base of every percentage. AddStatRow and AddContinueButton emit the rows and buttons, and
 * RenderPane draws each answer pane. User actions reach the parent only through OnClose and
 * OnContinue; the one piece of local state is the _copied flag that switches the copy button's
 * label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SydeTor.Chat.Components;
using SydeTor.Coding.Comparison;
using System.Globalization;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Modal statistics and side-by-side answer view for a persisted run comparison.
/// Re-opening a previous comparison does not rerun the routes; it displays the
/// stored record and can request continuation.
/// </summary>
public class SideBySideResultsDialog : ComponentBase
{
    /// <summary>
    /// Set after a successful clipboard write so the copy button reads "Copied!". The copy handler
    /// clears it after 1.8 seconds, and close and continue clear it so a stale label does not carry
    /// over to the next time the dialog is shown.
    /// </summary>
    private bool _copied;

    /// <summary>
    /// While this is null the component emits no markup at all; otherwise the statistics and panes
    /// read its Left and Right snapshots.
    /// </summary>
    [Parameter] public SideBySideComparisonRecord? Record { get; set; }

    /// <summary>
    /// Invoked with the stored record and selected continuation side.
    /// </summary>
    [Parameter] public EventCallback<(SideBySideComparisonRecord Record, SideBySideContinueChoice Side)> OnContinue { get; set; }

    /// <summary>
    /// Whether the caller can currently start a continuation.
    /// </summary>
    [Parameter] public bool CanContinue { get; set; } = true;

    /// <summary>
    /// Raised by the Close button, by a click on the backdrop and by the Escape key.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Used only to reach the browser clipboard API from CopyMarkdownAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Clears the copied label first, then passes the record and the chosen side to the parent as
    /// one tuple.
    /// </summary>
    private async Task ContinueAsync(SideBySideComparisonRecord record, SideBySideContinueChoice choice)
    {
        _copied = false;
        await OnContinue.InvokeAsync((record, choice));
    }

    private async Task CloseAsync()
    {
        _copied = false;
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Wired to the backdrop, so key presses inside the dialog bubble up to it; the key name must
    /// match "Escape" exactly.
    /// </summary>
    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            await CloseAsync();
    }

    private async Task CopyMarkdownAsync()
    {
        if (Record is null)
            return;
        // If the clipboard write throws, it does so before the flag is set, so the button keeps
        // its normal label.
        try
        {
            // Builds the report text from the record and hands it to the browser's clipboard API
            // through JS interop.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Record.ToMarkdownReport());
            _copied = true;
            // Blazor's automatic render when the handler first yielded ran before the flag was
            // set, so an explicit render is needed for "Copied!" to show during the delay.
            StateHasChanged();
            await Task.Delay(1800);
            // When the handler's task completes, Blazor renders the component again and the button
            // reads "Copy Markdown" again.
            _copied = false;
        }
        catch
        {
            // Clipboard may be unavailable in restricted contexts; copy failure is non-fatal.
        }
    }

    /// <summary>
    /// Picks the first non-null of model display name, lane name and label; an empty string still
    /// counts as present.
    /// </summary>
    private static string RouteLabel(SideBySidePaneSnapshot pane) =>
        pane.ModelDisplay ?? pane.LaneName ?? pane.Label;

    /// <summary>
    /// A null flag means the pane left the option unset, which is shown as "Default".
    /// </summary>
    private static string ContextEngineLabel(bool? enabled) =>
        enabled switch { true => "ON", false => "OFF", _ => "Default" };

    private static string ContextEngineDelta(bool? left, bool? right)
    {
        // Nullable comparison treats two nulls as equal, giving "Same (Default)"; true against
        // null gives "ON vs. Default".
        if (left == right) return "Same (" + ContextEngineLabel(left) + ")";
        return ContextEngineLabel(left) + " vs. " + ContextEngineLabel(right);
    }

    /// <summary>
    /// Unlisted enum values fall back to their member name.
    /// </summary>
    private static string StatusText(SideBySidePaneStatus status) => status switch
    {
        SideBySidePaneStatus.NotStarted => "Not started",
        SideBySidePaneStatus.Interrupted => "Interrupted",
        SideBySidePaneStatus.Done => "Done",
        SideBySidePaneStatus.Stopped => "Stopped",
        SideBySidePaneStatus.Error => "Error",
        _ => status.ToString(),
    };

    /// <summary>
    /// Under a minute shows tenths of a second, e.g. 12.34 s becomes "12.3s". From a minute up it
    /// shows whole minutes and zero-padded seconds: 125.4 s becomes "2m 05s" and 3,700 s becomes
    /// "61m 40s", since hours are not split out.
    /// </summary>
    private static string FormatSeconds(TimeSpan elapsed) =>
        elapsed.TotalSeconds < 60d
            ? $"{elapsed.TotalSeconds:0.0}s"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:00}s";

    private static string FormatElapsedDelta(TimeSpan left, TimeSpan right)
    {
        var delta = left - right;
        // Differences under 50 ms are shown as zero rather than as a tiny signed value.
        if (Math.Abs(delta.TotalSeconds) < 0.05d)
            return "0.0s";
        // The sign is written separately and the magnitude is formatted as a positive span, so
        // FormatSeconds only sees non-negative values here.
        var sign = delta.TotalSeconds >= 0d ? "+" : "-";
        var magnitude = TimeSpan.FromSeconds(Math.Abs(delta.TotalSeconds));
        // The percentage is relative to Right and is omitted when Right is 10 ms or less, which
        // avoids a huge or infinite ratio. For example, Left 12 s and Right 10 s give "+2.0s
        // (+20.0%)". The three-section format chooses the positive, negative or zero text.
        var percent = right.TotalSeconds > 0.01d
            ? $" ({((left.TotalSeconds - right.TotalSeconds) / right.TotalSeconds):+0.0%;-0.0%;0.0%})"
            : "";
        return sign + FormatSeconds(magnitude) + percent;
    }

    private static string FormatTools(SideBySidePaneSnapshot pane)
    {
        // The singular is used only for exactly one call, so zero reads "0 tools".
        var completed = $"{pane.CompletedToolCalls} tool{(pane.CompletedToolCalls == 1 ? "" : "s")}";
        // Failures are appended only when there are any; the leading count covers completed calls
        // only.
        return pane.FailedToolCalls > 0
            ? $"{completed} ({pane.FailedToolCalls} failed)"
            : completed;
    }

    private static string FormatTokens(SideBySidePaneSnapshot pane)
    {
        // A zero or negative total is treated as usage not reported.
        if (pane.TotalTokens <= 0)
            return "Not reported";
        // The total and the input/output split use the current culture's digit grouping, e.g.
        // "1,500 (1,200 in · 300 out)" in an English culture.
        return $"{pane.TotalTokens.ToString("N0", CultureInfo.CurrentCulture)} ({pane.InputTokens.ToString("N0", CultureInfo.CurrentCulture)} in · {pane.OutputTokens.ToString("N0", CultureInfo.CurrentCulture)} out)";
    }

    private static string FormatTokenDelta(long leftTokens, long rightTokens)
    {
        // A delta against an unreported side would be meaningless, so a side at zero or below on
        // either end yields a dash.
        if (leftTokens <= 0 || rightTokens <= 0)
            return "—";
        var delta = leftTokens - rightTokens;
        // The cast to double avoids integer division; e.g. Left 1,500 and Right 1,200 give "+300
        // (+25.0%)".
        var percent = (double)delta / rightTokens;
        return $"{delta:+#,0;-#,0;0} ({percent:+0.0%;-0.0%;0.0%})";
    }

    private static string FormatCountDelta(int left, int right, string? unit = null)
    {
        var delta = left - right;
        var suffix = string.IsNullOrEmpty(unit) ? "" : " " + unit;
        // With no positive base the percentage is dropped instead of dividing by zero.
        if (right <= 0)
            return $"{delta:+#,0;-#,0;0}{suffix}";
        var percent = (double)delta / right;
        // Example: Left 3 and Right 4 with unit "words" give "-1 words (-25.0%)"; the unit is
        // never made singular.
        return $"{delta:+#,0;-#,0;0}{suffix} ({percent:+0.0%;-0.0%;0.0%})";
    }

    /// <summary>
    /// If either side is missing this yields a dash; otherwise it gives the plain count delta with
    /// no unit.
    /// </summary>
    private static string FormatOptionalCountDelta(int? left, int? right) =>
        left is null || right is null ? "—" : FormatCountDelta(left.Value, right.Value);

    /// <summary>
    /// Word and character counts, both grouped in the current culture.
    /// </summary>
    private static string FormatLength(SideBySidePaneSnapshot pane) =>
        pane.WordCount.ToString("N0", CultureInfo.CurrentCulture) + " words · " +
        pane.CharacterCount.ToString("N0", CultureInfo.CurrentCulture) + " chars";

    /// <summary>
    /// A missing count is shown as a dash rather than zero.
    /// </summary>
    private static string FormatOptionalCount(int? count) =>
        count?.ToString("N0", CultureInfo.CurrentCulture) ?? "—";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reads the parameter once so the whole render works from a single record.
        var record = Record;
        if (record is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-modal-backdrop");
        // Clicking the backdrop closes the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        // A tabindex of -1 makes the backdrop focusable without adding it to the Tab order, so it
        // can receive the keydown events that Escape relies on.
        builder.AddAttribute(4, "tabindex", "-1");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-modal sess-sbs-results");
        builder.AddAttribute(7, "role", "dialog");
        builder.AddAttribute(8, "aria-modal", "true");
        // Points at the h2 id emitted in the header markup below, so the two strings must stay in
        // step.
        builder.AddAttribute(9, "aria-labelledby", "sbs-results-title");
        // Stops clicks inside the dialog from reaching the backdrop handler, which would otherwise
        // close the dialog on every click.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        // Title and actions
        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "sess-sbs-results__header");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "sess-sbs-results__title-group");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "sess-split__mode-badge");
        builder.AddContent(17, record.ModeLabel);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");
        builder.AddMarkupContent(19, "<h2 id=\"sbs-results-title\">Side-by-side results &amp; statistics</h2>\n");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "sess-muted");
        // The stored UTC start time is shown in the viewer's local zone, using the culture's short
        // date and time pattern.
        builder.AddContent(22, record.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "sess-sbs-results__actions");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "sess-btn");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyMarkdownAsync));
        builder.AddContent(30, _copied ? "Copied!" : "Copy Markdown");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "sess-btn sess-btn--primary");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(36, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n\n");

        // Prompt
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "sess-sbs-results__prompt");
        builder.AddMarkupContent(40, "<span class=\"sess-sbs-results__prompt-label\">Prompt</span>\n");
        builder.OpenElement(41, "p");
        // AddContent text-encodes the prompt, so any markup in it is shown literally.
        builder.AddContent(42, record.Prompt);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n\n");

        // Statistics table
        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "sess-sbs-results__stats");
        builder.AddAttribute(46, "aria-label", "Run statistics");
        builder.OpenElement(47, "table");
        builder.AddAttribute(48, "class", "sess-sbs-results__table");

        builder.OpenElement(49, "thead");
        builder.OpenElement(50, "tr");
        builder.AddMarkupContent(51, "<th scope=\"col\">Metric</th>\n");
        builder.OpenElement(52, "th");
        builder.AddAttribute(53, "scope", "col");
        // The static prefix is markup, while the pane label goes through AddContent and is
        // encoded.
        builder.AddMarkupContent(54, "Left · ");
        builder.AddContent(55, record.Left.Label);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n");
        builder.OpenElement(57, "th");
        builder.AddAttribute(58, "scope", "col");
        builder.AddMarkupContent(59, "Right · ");
        builder.AddContent(60, record.Right.Label);
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n");
        builder.AddMarkupContent(62, "<th scope=\"col\">Delta (Left vs. Right)</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n");

        builder.OpenElement(64, "tbody");
        // Each row gets its own fixed region number. Rows 65–72 must stay distinct and ascending
        // so Blazor can match rows across renders even when the optional row is skipped.
        AddStatRow(builder, 65, "Route",
            RouteLabel(record.Left), RouteLabel(record.Right), "—",
            valueClass: "sc-mono", deltaClass: "sess-muted");
        AddStatRow(builder, 66, "Context Engine",
            ContextEngineLabel(record.Left.ContextEngineEnabled),
            ContextEngineLabel(record.Right.ContextEngineEnabled),
            ContextEngineDelta(record.Left.ContextEngineEnabled, record.Right.ContextEngineEnabled),
            deltaClass: "sess-muted");
        AddStatRow(builder, 67, "Status",
            StatusText(record.Left.Status), StatusText(record.Right.Status), "—",
            deltaClass: "sess-muted");
        // Every delta column reads Left minus Right, with Right as the base for percentages.
        AddStatRow(builder, 68, "Elapsed time",
            FormatSeconds(record.Left.Elapsed), FormatSeconds(record.Right.Elapsed),
            FormatElapsedDelta(record.Left.Elapsed, record.Right.Elapsed));
        // The delta counts completed calls only; failures appear in the value cells but not in the
        // delta.
        AddStatRow(builder, 69, "Tool calls",
            FormatTools(record.Left), FormatTools(record.Right),
            FormatCountDelta(record.Left.CompletedToolCalls, record.Right.CompletedToolCalls));
        AddStatRow(builder, 70, "Reported tokens",
            FormatTokens(record.Left), FormatTokens(record.Right),
            FormatTokenDelta(record.Left.TotalTokens, record.Right.TotalTokens));
        // The context sources row appears when at least one side reported a count; a side with no
        // count then shows a dash.
        if (record.Left.ContextSourceCount is not null || record.Right.ContextSourceCount is not null)
        {
            AddStatRow(builder, 71, "Context sources",
                FormatOptionalCount(record.Left.ContextSourceCount),
                FormatOptionalCount(record.Right.ContextSourceCount),
                FormatOptionalCountDelta(record.Left.ContextSourceCount, record.Right.ContextSourceCount));
        }
        // The delta compares words only, although the cells also show characters.
        AddStatRow(builder, 72, "Answer length",
            FormatLength(record.Left), FormatLength(record.Right),
            FormatCountDelta(record.Left.WordCount, record.Right.WordCount, "words"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        // Numbering jumps past the row regions; later literals only need to stay unique and
        // ascending within this method.
        builder.AddMarkupContent(151, "\n\n");

        // Answers
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "sess-sbs-results__grid");
        // Each pane fragment is added as content, so its own sequence numbers are scoped inside
        // it.
        builder.AddContent(154, RenderPane("Left", record.Left));
        builder.AddMarkupContent(155, "\n");
        builder.AddContent(156, RenderPane("Right", record.Right));
        builder.CloseElement();

        // Continuation
        if (OnContinue.HasDelegate && record.CanContinueAny)
        {
            // The footer appears only when a parent subscribed to OnContinue and the record allows
            // at least one choice; individual buttons may still be disabled.
            builder.OpenElement(157, "footer");
            builder.AddAttribute(158, "class", "sess-sbs-results__footer");
            builder.AddAttribute(159, "aria-label", "Continue session from saved comparison");
            builder.AddMarkupContent(160, "<span class=\"sess-muted\">Continue this session:</span>\n");
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "sess-split__continue");
            builder.AddAttribute(163, "role", "group");
            builder.AddAttribute(164, "aria-label", "Continue options");
            // Each button opens its own region for inner numbers 0–6, and the starting numbers
            // 165, 173 and 181 leave room between them.
            AddContinueButton(builder, 165, record, SideBySideContinueChoice.Left, "left", "sess-btn", "Continue with Left");
            builder.AddMarkupContent(172, "\n");
            AddContinueButton(builder, 173, record, SideBySideContinueChoice.Right, "right", "sess-btn", "Continue with Right");
            builder.AddMarkupContent(180, "\n");
            AddContinueButton(builder, 181, record, SideBySideContinueChoice.Combine, "combine", "sess-btn sess-btn--accent-soft", "Combine best of both");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the dialog element and then the backdrop.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one table row: a header cell with the metric name and three data cells. The value
    /// class, if any, goes on both value cells and the delta class on the last cell. The region
    /// lets every row reuse sequence numbers 0–12.
    /// </summary>
    private static void AddStatRow(RenderTreeBuilder builder, int sequence, string metric,
        string left, string right, string delta, string? valueClass = null, string? deltaClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "th");
        builder.AddAttribute(2, "scope", "row");
        builder.AddContent(3, metric);
        builder.CloseElement();

        builder.OpenElement(4, "td");
        if (valueClass is not null)
            builder.AddAttribute(5, "class", valueClass);
        builder.AddContent(6, left);
        builder.CloseElement();

        builder.OpenElement(7, "td");
        if (valueClass is not null)
            builder.AddAttribute(8, "class", valueClass);
        builder.AddContent(9, right);
        builder.CloseElement();

        builder.OpenElement(10, "td");
        if (deltaClass is not null)
            builder.AddAttribute(11, "class", deltaClass);
        builder.AddContent(12, delta);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits one continuation button inside its own region, so every button can reuse the same
    /// inner sequence numbers.
    /// </summary>
    private void AddContinueButton(RenderTreeBuilder builder, int sequence, SideBySideComparisonRecord record,
        SideBySideContinueChoice choice, string dataValue, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        // The data attribute carries a fixed lowercase name for the choice, independent of the
        // visible text.
        builder.AddAttribute(3, "data-sbs-continue", dataValue);
        // Disabled when the caller blocks continuation in general or the record rules out this
        // particular choice; Blazor drops the attribute when the value is false.
        builder.AddAttribute(4, "disabled", !CanContinue || !record.CanContinue(choice));
        // The lambda captures the record and choice as they were at render time, so a click
        // continues the record the button was drawn for.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueAsync(record, choice)));
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that draws one answer pane: a heading with badges, a metrics line, then a
    /// body with tool activity, notice, error and answer text. Building it as a fragment lets
    /// BuildRenderTree insert it twice with different arguments.
    /// </summary>
    private RenderFragment RenderPane(string sideLabel, SideBySidePaneSnapshot pane) => paneBuilder =>
    {
        paneBuilder.OpenElement(188, "article");
        // The lowercased status name becomes a modifier class, e.g. Done gives
        // "sess-split__pane--done".
        paneBuilder.AddAttribute(189, "class", "sess-split__pane sess-split__pane--" + pane.Status.ToString().ToLowerInvariant());

        paneBuilder.OpenElement(190, "header");
        paneBuilder.AddAttribute(191, "class", "sess-split__pane-header");
        paneBuilder.OpenElement(192, "div");
        paneBuilder.AddAttribute(193, "class", "sess-split__pane-heading");
        paneBuilder.OpenElement(194, "strong");
        paneBuilder.AddAttribute(195, "class", "sess-split__pane-label");
        paneBuilder.AddContent(196, pane.Label);
        paneBuilder.CloseElement();
        paneBuilder.AddMarkupContent(197, "\n");
        paneBuilder.OpenElement(198, "div");
        paneBuilder.AddAttribute(199, "class", "sess-split__pane-badges");
        paneBuilder.OpenElement(200, "span");
        paneBuilder.AddAttribute(201, "class", "sess-split__badge");
        paneBuilder.AddContent(202, sideLabel);
        paneBuilder.CloseElement();
        // A badge appears only when the flag is set either way; a null flag shows no badge, unlike
        // the table's "Default".
        if (pane.ContextEngineEnabled == true)
        {
            paneBuilder.AddMarkupContent(203, "<span class=\"sess-split__badge sess-split__badge--ce-on\">Context Engine: ON</span>");
        }
        else if (pane.ContextEngineEnabled == false)
        {
            paneBuilder.AddMarkupContent(204, "<span class=\"sess-split__badge sess-split__badge--ce-off\">Context Engine: OFF</span>");
        }
        paneBuilder.OpenElement(205, "span");
        paneBuilder.AddAttribute(206, "class", "sess-split__badge sess-split__badge--status");
        paneBuilder.AddContent(207, StatusText(pane.Status));
        paneBuilder.CloseElement();
        paneBuilder.CloseElement();
        paneBuilder.CloseElement();
        paneBuilder.AddMarkupContent(208, "\n");

        paneBuilder.OpenElement(209, "div");
        paneBuilder.AddAttribute(210, "class", "sess-split__pane-metrics");
        paneBuilder.OpenElement(211, "span");
        paneBuilder.AddContent(212, FormatSeconds(pane.Elapsed));
        paneBuilder.CloseElement();
        paneBuilder.AddMarkupContent(213, "\n");
        paneBuilder.OpenElement(214, "span");
        paneBuilder.AddMarkupContent(215, "· ");
        paneBuilder.AddContent(216, FormatTools(pane));
        paneBuilder.CloseElement();
        // The token count is left out of the metrics line when unreported, matching the table's
        // zero-or-below rule.
        if (pane.TotalTokens > 0)
        {
            paneBuilder.OpenElement(217, "span");
            paneBuilder.AddMarkupContent(218, "· ");
            paneBuilder.AddContent(219, pane.TotalTokens.ToString("N0", CultureInfo.CurrentCulture));
            paneBuilder.AddContent(220, " tok");
            paneBuilder.CloseElement();
        }
        paneBuilder.OpenElement(221, "span");
        paneBuilder.AddMarkupContent(222, "· ");
        paneBuilder.AddContent(223, pane.WordCount.ToString("N0", CultureInfo.CurrentCulture));
        paneBuilder.AddContent(224, " words");
        paneBuilder.CloseElement();
        paneBuilder.CloseElement();
        paneBuilder.CloseElement();
        paneBuilder.AddMarkupContent(225, "\n\n");

        paneBuilder.OpenElement(226, "div");
        paneBuilder.AddAttribute(227, "class", "sess-split__pane-body");
        // A tabindex of 0 puts the pane body in the Tab order so it can be focused from the
        // keyboard.
        paneBuilder.AddAttribute(228, "tabindex", "0");

        // The tool list is a collapsible details element, drawn only when the pane recorded tool
        // calls.
        if (pane.Tools.Count > 0)
        {
            paneBuilder.OpenElement(229, "details");
            paneBuilder.AddAttribute(230, "class", "sess-split__tools");
            paneBuilder.OpenElement(231, "summary");
            paneBuilder.AddMarkupContent(232, "Tool activity · ");
            // The summary compares completed calls with all recorded calls, e.g. "Tool activity ·
            // 3 of 4 done".
            paneBuilder.AddContent(233, pane.CompletedToolCalls);
            paneBuilder.AddContent(234, " of ");
            paneBuilder.AddContent(235, pane.Tools.Count);
            paneBuilder.AddContent(236, " done");
            paneBuilder.CloseElement();
            paneBuilder.AddMarkupContent(237, "\n");
            paneBuilder.OpenElement(238, "ul");
            paneBuilder.AddAttribute(239, "class", "sess-split__tool-list");
            foreach (var tool in pane.Tools)
            {
                // Every item in the loop reuses the same sequence numbers, as Blazor expects for
                // repeated content.
                paneBuilder.OpenElement(240, "li");
                paneBuilder.OpenElement(241, "span");
                paneBuilder.AddAttribute(242, "class", "sess-split__tool-state");
                // A tool still marked running in the stored snapshot is shown as interrupted;
                // otherwise the success flag chooses Done or Failed.
                paneBuilder.AddContent(243, tool.IsRunning ? "Interrupted" : tool.Succeeded ? "Done" : "Failed");
                paneBuilder.CloseElement();
                paneBuilder.AddMarkupContent(244, "\n");
                paneBuilder.OpenElement(245, "span");
                paneBuilder.AddAttribute(246, "class", "sc-mono");
                paneBuilder.AddContent(247, tool.ToolName);
                paneBuilder.CloseElement();
                if (!string.IsNullOrWhiteSpace(tool.Summary))
                {
                    paneBuilder.OpenElement(248, "span");
                    paneBuilder.AddAttribute(249, "class", "sess-split__tool-args");
                    paneBuilder.AddContent(250, tool.Summary);
                    paneBuilder.CloseElement();
                }
                paneBuilder.CloseElement();
            }
            paneBuilder.CloseElement();
            paneBuilder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(pane.Notice))
        {
            paneBuilder.OpenElement(251, "p");
            paneBuilder.AddAttribute(252, "class", "sess-split__notice");
            paneBuilder.AddContent(253, pane.Notice);
            paneBuilder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(pane.ErrorMessage))
        {
            paneBuilder.OpenElement(254, "div");
            paneBuilder.AddAttribute(255, "class", "sess-split__error");
            // The alert role makes assistive technology announce the error text.
            paneBuilder.AddAttribute(256, "role", "alert");
            paneBuilder.AddContent(257, pane.ErrorMessage);
            paneBuilder.CloseElement();
        }

        // Text is rendered as Markdown through MarkdownView; the fallbacks below apply only when
        // there is no non-blank text.
        if (!string.IsNullOrWhiteSpace(pane.Text))
        {
            paneBuilder.OpenElement(258, "div");
            paneBuilder.AddAttribute(259, "class", "sess-split__answer");
            paneBuilder.OpenComponent<MarkdownView>(260);
            paneBuilder.AddComponentParameter(261, "Markdown", pane.Text);
            paneBuilder.CloseComponent();
            paneBuilder.CloseElement();
        }
        else if (pane.Status == SideBySidePaneStatus.Stopped)
        {
            // A stopped pane with no text gets its own message.
            paneBuilder.AddMarkupContent(262, "<p class=\"sess-muted\">Stopped before producing a reply.</p>");
        }
        else if (string.IsNullOrWhiteSpace(pane.ErrorMessage))
        {
            // The generic placeholder is shown only when no error box was drawn above, so an error
            // with no text shows just the error.
            paneBuilder.AddMarkupContent(263, "<p class=\"sess-muted\">No reply recorded.</p>");
        }

        paneBuilder.CloseElement();
        paneBuilder.CloseElement();
    };
}

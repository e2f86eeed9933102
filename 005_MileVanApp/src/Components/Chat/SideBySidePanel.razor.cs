/*
 * Renders a two-pane comparison view for a SideBySideComparisonSession. Each pane shows its
 * status, elapsed time, tool activity, token counts and answer, with header actions above and,
 * once neither pane is active, a summary footer with continue choices. OnParametersSet subscribes
 * to the session's Changed event and starts a 500 ms PeriodicTimer loop, and both paths re-render
 * the component so elapsed times advance while panes run. BuildRenderTree builds the markup by
 * hand from one Snapshot() per render and delegates each pane to RenderPane. Dispose sets a flag
 * and unsubscribes, and the event handler and copy continuation check that flag before touching
 * component state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SydeTor.Chat.Components;
using SydeTor.Coding.Comparison;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Hand-written render tree with literal sequence numbers, so any markup change must keep each
/// number unique within its builder scope and stable across renders.
/// </summary>
public class SideBySidePanel : ComponentBase, IDisposable
{
    /// <summary>
    /// When false, all three continue buttons are disabled even if answers exist.
    /// </summary>
    [Parameter]
    public bool CanContinue { get; set; } = true;

    /// <summary>
    /// Session that currently has OnComparisonChanged attached. It is compared by reference with
    /// Comparison to detect a new session, and with the captured session in TickAsync to end a
    /// superseded loop.
    /// </summary>
    private SideBySideComparisonSession? _subscribed;
    /// <summary>
    /// Disposing this timer ends the TickAsync loop, because a pending WaitForNextTickAsync then
    /// completes with false.
    /// </summary>
    private PeriodicTimer? _ticker;
    /// <summary>
    /// Outcome of the last copy attempt. After a completed attempt exactly one of the two flags is
    /// true, and both are cleared when a different session arrives.
    /// </summary>
    private bool _copied;
    private bool _copyFailed;
    /// <summary>
    /// Set by Dispose and checked in the Changed handler and after the copy await, so no state is
    /// updated after disposal.
    /// </summary>
    private bool _disposed;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired]
    public SideBySideComparisonSession? Comparison { get; set; }

    /// <summary>
    /// Fallback for panes whose own setting is null. If this is null too, the pane badge reads "app
    /// setting".
    /// </summary>
    [Parameter]
    public bool? DefaultContextEngineEnabled { get; set; }

    /// <summary>
    /// The continue button group is rendered only when a delegate is attached here.
    /// </summary>
    [Parameter]
    public EventCallback<SideBySideContinueChoice> OnContinue { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Runs on every parameter update but only reacts when the Comparison reference changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Same instance: keep the existing handler and timer rather than attaching a second
        // handler.
        if (ReferenceEquals(_subscribed, Comparison))
        {
            return;
        }

        // Detach from the previous session and stop its timer before attaching to the new one. The
        // copy flags are reset so a "Copied!" label does not carry over to another session.
        Unsubscribe();
        _copied = false;
        _copyFailed = false;
        _subscribed = Comparison;
        if (_subscribed is not null)
        {
            _subscribed.Changed += OnComparisonChanged;
            // Started even for a session that has already finished; in that case TickAsync exits
            // on its first tick without re-rendering.
            StartTicker();
        }
    }

    private void StartTicker()
    {
        StopTicker();
        // The session is captured here so the loop can tell when _subscribed has moved on to a
        // different session.
        var comparison = _subscribed;
        _ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        // Started without awaiting; the loop's lifetime is controlled only by the timer and the
        // checks in its condition.
        _ = TickAsync(_ticker, comparison);
    }

    private async Task TickAsync(PeriodicTimer timer, SideBySideComparisonSession? comparison)
    {
        // The loop ends when the timer is disposed, when _subscribed no longer refers to this
        // session (replaced or cleared), or when the session stops running. After IsRunning turns
        // false, the next tick exits without re-rendering.
        while (await timer.WaitForNextTickAsync() && ReferenceEquals(_subscribed, comparison) && comparison?.IsRunning == true)
        {
            // Each tick re-renders so FormatSeconds shows the growing elapsed time while panes
            // work.
            StateHasChanged();
        }
    }

    private void StopTicker()
    {
        _ticker?.Dispose();
        _ticker = null;
    }

    /// <summary>
    /// Handler for the session's Changed event; InvokeAsync queues the re-render on the component's
    /// dispatcher.
    /// </summary>
    private void OnComparisonChanged()
    {
        // Disposal is checked both before queuing and inside the queued callback, because Dispose
        // can run in between.
        if (_disposed)
        {
            return;
        }

        _ = InvokeAsync(() =>
        {
            if (!_disposed)
            {
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Sends the session's Markdown report to the JS function chatComponents.copyText and records
    /// whether it reported success. A JSException counts as failure.
    /// </summary>
    private async Task CopyMarkdownAsync()
    {
        // Captured before the await so the result can be matched against the session that was
        // showing when the copy started.
        var comparison = Comparison;
        if (comparison is null)
        {
            return;
        }

        bool copied;
        try
        {
            copied = await JS.InvokeAsync<bool>("chatComponents.copyText", comparison.ToMarkdownReport());
        }
        catch (JSException)
        {
            copied = false;
        }

        // If the component was disposed or a different session arrived during the await, the
        // result is dropped rather than shown against the wrong session.
        if (_disposed || !ReferenceEquals(comparison, Comparison))
        {
            return;
        }

        _copied = copied;
        _copyFailed = !copied;
    }

    /// <summary>
    /// The pane's own value wins and null falls back to the component default. Example: pane null
    /// with default false gives false, an OFF badge; both null give null, the "app setting" badge.
    /// </summary>
    private bool? ResolveContextEngineState(bool? paneSetting) => paneSetting ?? DefaultContextEngineEnabled;

    /// <summary>
    /// Maps known statuses to display labels; any other value prints the enum name.
    /// </summary>
    private static string StatusText(SideBySidePaneStatus status) => status switch
    {
        SideBySidePaneStatus.Starting => "Starting",
        SideBySidePaneStatus.Running => "Working…",
        SideBySidePaneStatus.Completed => "Done",
        SideBySidePaneStatus.Cancelled => "Stopped",
        SideBySidePaneStatus.Failed => "Error",
        _ => status.ToString(),
    };

    /// <summary>
    /// Under a minute shows one decimal, e.g. 42.34 s becomes "42.3s". Otherwise it shows whole
    /// minutes and two-digit seconds, e.g. 125.4 s gives TotalMinutes 2.09 and Seconds 5, so "2m
    /// 05s".
    /// </summary>
    private static string FormatSeconds(TimeSpan elapsed) => elapsed.TotalSeconds < 60
        ? $"{elapsed.TotalSeconds:0.0}s"
        : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:00}s";

    /// <summary>
    /// Relative token difference of Left against Right. Example: left 1200, right 1000 gives 0.2,
    /// rendered "(+20.0% Left vs. Right)"; left 800 gives "(-20.0% Left vs. Right)". Equal counts
    /// use the third format section, "0.0%".
    /// </summary>
    private static string FormatTokenDelta(long leftTokens, long rightTokens)
    {
        // Either count zero or negative yields an empty string, which also keeps the division
        // below from using a zero divisor.
        if (leftTokens <= 0 || rightTokens <= 0)
        {
            return string.Empty;
        }

        // Cast to double before dividing so the ratio is not truncated by integer division.
        var change = (double)(leftTokens - rightTokens) / rightTokens;
        return $"({change:+0.0%;-0.0%;0.0%} Left vs. Right)";
    }

    /// <summary>
    /// Starting and Running both count as active. This drives the Stop buttons, the spinner, footer
    /// visibility and whether an unfinished tool reads "Running" or "Interrupted".
    /// </summary>
    private static bool IsActive(SideBySidePaneSnapshot pane) =>
        pane.Status is SideBySidePaneStatus.Starting or SideBySidePaneStatus.Running;

    /// <summary>
    /// Non-positive counts render as "unavailable" in the footer, while pane headers hide them
    /// instead.
    /// </summary>
    private static string FormatTokens(long tokens) => tokens > 0 ? tokens.ToString("N0") : "unavailable";

    /// <summary>
    /// Repeated calls only stop the timer again. Clearing _subscribed also makes any running
    /// TickAsync loop fail its reference check on the next tick.
    /// </summary>
    private void Unsubscribe()
    {
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnComparisonChanged;
            _subscribed = null;
        }

        StopTicker();
    }

    public void Dispose()
    {
        // The flag is set before the handler is detached so callbacks already queued through
        // InvokeAsync see it and skip rendering.
        _disposed = true;
        Unsubscribe();
    }

    /// <summary>
    /// Renders nothing while Comparison is null.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var comparison = Comparison;
        if (comparison is null)
        {
            return;
        }

        // One snapshot per render keeps the header, both panes and the footer consistent with each
        // other.
        var (left, right) = comparison.Snapshot();
        var anyActive = IsActive(left) || IsActive(right);
        // In Context Engine mode the badges are fixed to Left ON and Right OFF. Other modes show
        // one shared setting badge.
        var isContextEngineTest = comparison.Request.Mode == SideBySideComparisonMode.ContextEngine;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sess-split");
        builder.AddAttribute(2, "aria-label", "Side-by-side comparison");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "sess-split__header");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sess-split__title-group");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "sess-split__mode-badge");
        builder.AddContent(9, isContextEngineTest ? "Context Engine test · ON vs. OFF" : "Model vs. Model");
        builder.CloseElement();

        if (isContextEngineTest)
        {
            builder.AddMarkupContent(10, "<span class=\"sess-split__badge sess-split__badge--ce-on\">Left: Context Engine ON</span>\n");
            builder.AddMarkupContent(11, "<span class=\"sess-split__badge sess-split__badge--ce-off\">Right: Context Engine OFF</span>");
        }
        else
        {
            // Uses the left pane's setting, then the right's if left is null, then the component
            // default. Example: left null and right true resolve to true, "Context Engine: ON".
            var sharedSetting = ResolveContextEngineState(left.ContextEngineEnabled ?? right.ContextEngineEnabled);
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "sess-split__badge " + (sharedSetting == true ? "sess-split__badge--ce-on" : "sess-split__badge--ce-off"));
            builder.AddContent(14, sharedSetting switch
            {
                true => "Same settings · Context Engine: ON",
                false => "Same settings · Context Engine: OFF",
                _ => "Same settings",
            });
            builder.CloseElement();
        }

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "sess-split__prompt");
        builder.AddAttribute(17, "title", comparison.Request.Prompt);
        builder.AddContent(18, comparison.Request.Prompt);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sess-split__actions");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "sess-btn");
        // Created with this component as receiver, so it re-renders after the copy finishes and
        // the label or error message updates.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyMarkdownAsync));
        builder.AddContent(26, _copied ? "Copied!" : "Copy Markdown");
        builder.CloseElement();

        // "Stop both" is offered only while at least one pane is Starting or Running.
        if (anyActive)
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "sess-btn sess-btn--danger");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => comparison.CancelAll()));
            builder.AddContent(31, "Stop both");
            builder.CloseElement();
        }

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "sess-btn");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(36, "Close split");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Stays visible until a later copy succeeds or a different session resets the flags.
        if (_copyFailed)
        {
            builder.AddMarkupContent(37, "<p class=\"sess-split__error\" role=\"alert\">Could not copy the comparison. Try again.</p>");
        }

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "sess-split__grid");
        // Each pane receives its own cancel delegate, which its Stop button invokes.
        builder.AddContent(40, RenderPane("Left", left, comparison.CancelLeft));
        builder.AddMarkupContent(41, "\n");
        builder.AddContent(42, RenderPane("Right", right, comparison.CancelRight));
        builder.CloseElement();

        // The footer appears only after both panes have left the Starting and Running states.
        if (!anyActive)
        {
            // Whitespace-only text counts as no answer, matching the check that decides whether a
            // pane renders its answer body.
            var leftHasAnswer = !string.IsNullOrWhiteSpace(left.Text);
            var rightHasAnswer = !string.IsNullOrWhiteSpace(right.Text);
            var bothHaveAnswers = leftHasAnswer && rightHasAnswer;

            builder.OpenElement(43, "footer");
            builder.AddAttribute(44, "class", "sess-split__footer");
            builder.AddAttribute(45, "aria-label", "Comparison summary");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "sess-split__footer-stats");

            builder.OpenElement(48, "span");
            builder.AddMarkupContent(49, "<strong>Elapsed:</strong> Left ");
            builder.AddContent(50, FormatSeconds(left.Elapsed));
            builder.AddContent(51, " vs. Right ");
            builder.AddContent(52, FormatSeconds(right.Elapsed));
            builder.CloseElement();

            builder.AddMarkupContent(53, "\n");

            builder.OpenElement(54, "span");
            builder.AddMarkupContent(55, "<strong>Tools:</strong> Left ");
            builder.AddContent(56, left.CompletedToolCalls);
            builder.AddContent(57, " vs. Right ");
            builder.AddContent(58, right.CompletedToolCalls);
            builder.CloseElement();

            builder.AddMarkupContent(59, "\n");

            builder.OpenElement(60, "span");
            builder.AddMarkupContent(61, "<strong>Tokens:</strong> Left ");
            builder.AddContent(62, FormatTokens(left.TotalTokens));
            builder.AddContent(63, " vs. Right ");
            builder.AddContent(64, FormatTokens(right.TotalTokens));
            builder.AddMarkupContent(65, "\n");
            // The percentage appears only when both panes completed; a cancelled or failed pane
            // leaves it blank even if token counts exist.
            builder.AddContent(66, left.Status == SideBySidePaneStatus.Completed && right.Status == SideBySidePaneStatus.Completed
                ? FormatTokenDelta(left.TotalTokens, right.TotalTokens)
                : string.Empty);
            builder.CloseElement();

            builder.CloseElement();

            // The group needs a handler and at least one answer. Each button is then disabled on
            // its own condition, and Combine requires answers from both sides.
            if (OnContinue.HasDelegate && (leftHasAnswer || rightHasAnswer))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "sess-split__continue");
                builder.AddAttribute(69, "role", "group");
                builder.AddAttribute(70, "aria-label", "Continue session from comparison");

                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "class", "sess-btn");
                builder.AddAttribute(74, "data-sbs-continue", "left");
                // Blazor leaves out a boolean attribute whose value is false, so the button is
                // enabled unless this expression is true.
                builder.AddAttribute(75, "disabled", !CanContinue || !leftHasAnswer);
                builder.AddAttribute(76, "title", "Close split and continue the session using the Left answer");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnContinue.InvokeAsync(SideBySideContinueChoice.Left)));
                builder.AddContent(78, "Continue with Left");
                builder.CloseElement();

                builder.AddMarkupContent(79, "\n");

                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "type", "button");
                builder.AddAttribute(82, "class", "sess-btn");
                builder.AddAttribute(83, "data-sbs-continue", "right");
                builder.AddAttribute(84, "disabled", !CanContinue || !rightHasAnswer);
                builder.AddAttribute(85, "title", "Close split and continue the session using the Right answer");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnContinue.InvokeAsync(SideBySideContinueChoice.Right)));
                builder.AddContent(87, "Continue with Right");
                builder.CloseElement();

                builder.AddMarkupContent(88, "\n");

                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "class", "sess-btn sess-btn--primary");
                builder.AddAttribute(92, "data-sbs-continue", "combine");
                builder.AddAttribute(93, "disabled", !CanContinue || !bothHaveAnswers);
                builder.AddAttribute(94, "title", "Close split and ask the active model to combine the strongest parts of both answers");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnContinue.InvokeAsync(SideBySideContinueChoice.Combine)));
                builder.AddContent(96, "Combine best of both");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one pane as a fragment that closes over the given snapshot. Both panes reuse the same
    /// sequence numbers, and each fragment added through AddContent forms its own region.
    /// </summary>
    private RenderFragment RenderPane(string sideLabel, SideBySidePaneSnapshot pane, Action cancel) => builder =>
    {
        builder.OpenElement(97, "article");
        // The status name is lower-cased into a modifier class, e.g. Running becomes
        // "sess-split__pane--running".
        builder.AddAttribute(98, "class", "sess-split__pane sess-split__pane--" + pane.Status.ToString().ToLowerInvariant());

        builder.OpenElement(99, "header");
        builder.AddAttribute(100, "class", "sess-split__pane-header");

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "sess-split__pane-heading");
        builder.OpenElement(103, "strong");
        builder.AddAttribute(104, "class", "sess-split__pane-label");
        // Prefers the model display name and falls back to the pane label when it is null.
        builder.AddContent(105, pane.ModelDisplay ?? pane.Label);
        builder.CloseElement();

        builder.AddMarkupContent(106, "\n");

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "sess-split__pane-badges");
        builder.OpenElement(109, "span");
        builder.AddAttribute(110, "class", "sess-split__badge");
        builder.AddContent(111, sideLabel);
        builder.CloseElement();

        // Three-way badge: explicit ON, explicit OFF, or neither the pane nor the component
        // default set.
        var contextEngine = ResolveContextEngineState(pane.ContextEngineEnabled);
        if (contextEngine == true)
        {
            builder.AddMarkupContent(112, "<span class=\"sess-split__badge sess-split__badge--ce-on\">Context Engine: ON</span>");
        }
        else if (contextEngine == false)
        {
            builder.AddMarkupContent(113, "<span class=\"sess-split__badge sess-split__badge--ce-off\">Context Engine: OFF</span>");
        }
        else
        {
            builder.AddMarkupContent(114, "<span class=\"sess-split__badge\">Context Engine: app setting</span>");
        }

        builder.OpenElement(115, "span");
        builder.AddAttribute(116, "class", "sess-split__badge sess-split__badge--status");
        builder.AddContent(117, StatusText(pane.Status));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(118, "\n");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "sess-split__pane-metrics");
        builder.OpenElement(121, "span");
        builder.AddContent(122, FormatSeconds(pane.Elapsed));
        builder.CloseElement();

        builder.AddMarkupContent(123, "\n");

        builder.OpenElement(124, "span");
        builder.AddMarkupContent(125, "· ");
        builder.AddContent(126, pane.Tools.Count);
        builder.AddContent(127, " tool");
        // Plural suffix: 1 gives "1 tool", 0 or 3 give "0 tools" or "3 tools".
        builder.AddContent(128, pane.Tools.Count == 1 ? string.Empty : "s");
        builder.CloseElement();

        // Non-positive token counts are hidden here rather than shown as zero.
        if (pane.TotalTokens > 0)
        {
            builder.OpenElement(129, "span");
            builder.AddMarkupContent(130, "· ");
            builder.AddContent(131, pane.TotalTokens.ToString("N0"));
            builder.AddContent(132, " tok");
            builder.CloseElement();
        }

        // ContextSourceCount is nullable; null fails the comparison with zero, so the item is
        // hidden.
        if (pane.ContextSourceCount > 0)
        {
            builder.OpenElement(133, "span");
            builder.AddMarkupContent(134, "· ");
            builder.AddContent(135, pane.ContextSourceCount);
            builder.AddContent(136, " context source");
            builder.AddContent(137, pane.ContextSourceCount.GetValueOrDefault() == 1 ? string.Empty : "s");
            builder.CloseElement();
        }

        // The per-pane Stop button disappears once the pane is no longer Starting or Running.
        if (IsActive(pane))
        {
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "sess-btn sess-btn--sm");
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
            builder.AddContent(142, "Stop");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(143, "\n\n");

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "sess-split__pane-body");
        // tabindex 0 places the pane body in the keyboard tab order.
        builder.AddAttribute(146, "tabindex", "0");

        if (pane.Tools.Count > 0)
        {
            builder.OpenElement(147, "details");
            builder.AddAttribute(148, "class", "sess-split__tools");
            // The activity list starts expanded only while the pane is running and has no text
            // yet, so it collapses once answer text arrives.
            builder.AddAttribute(149, "open", pane.Status == SideBySidePaneStatus.Running && string.IsNullOrEmpty(pane.Text));

            builder.OpenElement(150, "summary");
            builder.AddMarkupContent(151, "Activity · ");
            builder.AddContent(152, pane.CompletedToolCalls);
            builder.AddContent(153, " of ");
            builder.AddContent(154, pane.Tools.Count);
            builder.AddContent(155, " tool");
            builder.AddContent(156, pane.Tools.Count == 1 ? string.Empty : "s");
            builder.AddContent(157, " done");
            builder.CloseElement();

            builder.AddMarkupContent(158, "\n");

            builder.OpenElement(159, "ul");
            builder.AddAttribute(160, "class", "sess-split__tool-list");
            foreach (var tool in pane.Tools)
            {
                builder.OpenElement(161, "li");
                builder.OpenElement(162, "span");
                builder.AddAttribute(163, "class", "sess-split__tool-state");
                // A tool still flagged as running in a pane that is no longer active is labelled
                // "Interrupted" instead of "Running".
                builder.AddContent(164, tool.IsRunning
                    ? (IsActive(pane) ? "Running" : "Interrupted")
                    : (tool.Succeeded ? "Done" : "Failed"));
                builder.CloseElement();

                builder.AddMarkupContent(165, "\n");

                builder.OpenElement(166, "span");
                builder.AddAttribute(167, "class", "sc-mono");
                builder.AddContent(168, tool.ToolName);
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(tool.Summary))
                {
                    builder.OpenElement(169, "span");
                    builder.AddAttribute(170, "class", "sess-split__tool-args");
                    builder.AddContent(171, tool.Summary);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(pane.Notice))
        {
            builder.OpenElement(172, "p");
            builder.AddAttribute(173, "class", "sess-split__notice");
            builder.AddContent(174, pane.Notice);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(pane.ErrorMessage))
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "sess-split__error");
            builder.AddAttribute(177, "role", "alert");
            builder.AddContent(178, pane.ErrorMessage);
            builder.CloseElement();
        }

        // The answer goes through MarkdownView. Without text, an active pane shows a spinner and a
        // cancelled pane shows a stopped note. Completed or failed panes without text show only
        // their notice or error above.
        if (!string.IsNullOrWhiteSpace(pane.Text))
        {
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "sess-split__answer");
            builder.OpenComponent<MarkdownView>(181);
            builder.AddComponentParameter(182, "Markdown", pane.Text);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (IsActive(pane))
        {
            builder.AddMarkupContent(183, "<div class=\"sess-split__waiting\"><span class=\"sc-spinner\"></span> Working…</div>");
        }
        else if (pane.Status == SideBySidePaneStatus.Cancelled)
        {
            builder.AddMarkupContent(184, "<p class=\"sess-muted\">Stopped before producing a reply.</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
    };
}

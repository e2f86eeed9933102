/*
 * Renders a modal dialog, built directly with a render tree, that collects a prompt plus one or
 * two lane/model choices and raises a comparison request through OnStartComparison. A caller
 * invokes Open to seed defaults and show the dialog, render handlers then edit the private fields,
 * and SubmitAsync validates those fields and builds either a two-pane model-vs-model request or a
 * Context Engine A/B request through SideBySideComparisonParser. _open gates rendering entirely,
 * so nothing is output until Open runs, and Close or a successful submit hides it again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Shared;

public class SideBySideDialog : ComponentBase
{
    [Parameter] public IReadOnlyList<CodingLane> Lanes { get; set; } = Array.Empty<CodingLane>();
    [Parameter] public string? CurrentLane { get; set; }
    [Parameter] public string? CurrentModel { get; set; }
    [Parameter] public bool DefaultContextEngineEnabled { get; set; } = true;
    [Parameter] public EventCallback<SideBySideComparisonRequest> OnStartComparison { get; set; }

    private bool _open;
    private SideBySideComparisonMode _mode = SideBySideComparisonMode.ModelVsModel;
    private string _leftLane = "";
    private string _rightLane = "";
    private string _leftModel = "";
    private string _rightModel = "";
    private string _prompt = "";
    private string? _error;
    private ElementReference _promptInput;
    private bool _focusPrompt;

    /// <summary>
    /// Non-native lanes sort first, then by ascending Priority. For example, A (non-native,
    /// priority 2), B (native, priority 0) and C (non-native, priority 1) come out as C, A, B. The
    /// list is rebuilt on every access, including once per lane select rendered.
    /// </summary>
    private IReadOnlyList<CodingLane> SelectableLanes => Lanes
        .OrderBy(l => l.IsNative ? 1 : 0)
        .ThenBy(l => l.Priority)
        .ToArray();

    /// <summary>
    /// Public entry point called from outside the render cycle, which is why it ends with
    /// StateHasChanged. Mode is kept from the previous opening when none is passed, but lanes,
    /// models, prompt and error are reset on every call.
    /// </summary>
    public void Open(string? initialPrompt = null, SideBySideComparisonMode? mode = null)
    {
        _error = null;
        _prompt = initialPrompt?.Trim() ?? "";
        if (mode is { } m)
            _mode = m;

        var selectable = SelectableLanes;
        // The left lane falls back to the first selectable lane when ResolvePreferredLane gives
        // null, and stays empty when there are no lanes at all.
        var defaultLane = SideBySideComparisonParser.ResolvePreferredLane(CurrentLane, selectable, true)
            ?? selectable.FirstOrDefault();
        _leftLane = defaultLane?.Name ?? "";
        // The right pane takes the first lane whose name differs case-insensitively from the left.
        // With a single lane it falls back to that same lane, so model-vs-model submission is
        // rejected unless the model IDs are edited to differ.
        _rightLane = selectable.FirstOrDefault(l =>
                         !string.Equals(l.Name, _leftLane, StringComparison.OrdinalIgnoreCase))?.Name
                     ?? _leftLane;
        // Model IDs are derived only after both lane names are set, because each reset looks up
        // its lane by the current field value.
        ResetLeftModel();
        ResetRightModel();
        _open = true;
        _focusPrompt = true;
        StateHasChanged();
    }

    /// <summary>
    /// Focus has to wait until after rendering, because _promptInput is captured only while the
    /// open dialog is rendered. Clearing _focusPrompt first limits focusing to the first render
    /// after each Open, so later re-renders do not steal focus from the other inputs.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_open || !_focusPrompt)
            return;

        _focusPrompt = false;
        await _promptInput.FocusAsync();
    }

    /// <summary>
    /// Wired to keydown on the dialog element, so Escape closes it only when focus is inside the
    /// dialog.
    /// </summary>
    private void HandleKey(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
            Close();
    }

    /// <summary>
    /// The left pane is seeded with CurrentModel only when the chosen lane matches the lane
    /// ResolvePreferredLane picks from all Lanes. Any other lane gets its own configured Model, and
    /// an unknown lane gets an empty string. Name matching here is case-sensitive.
    /// </summary>
    private void ResetLeftModel()
    {
        var lane = Lanes.FirstOrDefault(l => l.Name == _leftLane);
        var preferred = SideBySideComparisonParser.ResolvePreferredLane(CurrentLane, Lanes, true);
        _leftModel = preferred?.Name == lane?.Name
            ? CurrentModel ?? lane?.Model ?? ""
            : lane?.Model ?? "";
    }

    private void ResetRightModel()
    {
        _rightModel = Lanes.FirstOrDefault(l => l.Name == _rightLane)?.Model ?? "";
    }

    /// <summary>
    /// The chosen lanes, models and prompt are left in place, but Open overwrites them on the next
    /// call.
    /// </summary>
    public void Close()
    {
        _open = false;
        _error = null;
    }

    /// <summary>
    /// Runs from the primary button. Each early return only sets _error, and the event callback
    /// re-renders the component so the message appears while the dialog stays open.
    /// </summary>
    private async Task SubmitAsync()
    {
        var prompt = _prompt.Trim();
        if (prompt.Length == 0)
        {
            _error = "Enter a prompt to compare.";
            return;
        }

        // An unmatched left lane name falls back to the first selectable lane, so only an empty
        // lane list produces the Settings error.
        var selectable = SelectableLanes;
        var leftLane = selectable.FirstOrDefault(l =>
                            string.Equals(l.Name, _leftLane, StringComparison.OrdinalIgnoreCase))
                        ?? selectable.FirstOrDefault();
        if (leftLane is null)
        {
            _error = "Configure at least one model route in Settings first.";
            return;
        }

        // A blank model field means the lane's configured model is used. Otherwise the trimmed
        // text is used.
        var leftModel = string.IsNullOrWhiteSpace(_leftModel)
            ? leftLane.Model
            : _leftModel.Trim();

        SideBySideComparisonRequest request;
        // In A/B mode the right-pane fields are ignored and the parser builds both panes from the
        // left lane and model.
        if (_mode == SideBySideComparisonMode.ContextEngineAbTest)
        {
            request = SideBySideComparisonParser.CreateContextEngineAbRequest(
                prompt, selectable, leftLane.Name, leftModel);
        }
        else
        {
            var rightLane = selectable.FirstOrDefault(l =>
                                 string.Equals(l.Name, _rightLane, StringComparison.OrdinalIgnoreCase))
                            ?? leftLane;
            var rightModel = string.IsNullOrWhiteSpace(_rightModel)
                ? rightLane.Model
                : _rightModel.Trim();

            // Lane and model are both compared case-insensitively. For example, left alpha/m1
            // against right ALPHA/M1 counts as identical and is rejected.
            if (string.Equals(leftLane.Name, rightLane.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(leftModel, rightModel, StringComparison.OrdinalIgnoreCase))
            {
                _error = "Choose a different model or route for the second pane, or switch to Context Engine test to compare ON vs. OFF on one model.";
                return;
            }

            // Both panes use DefaultContextEngineEnabled, so only lane and model differ between
            // them. Pane titles read as "lane (model)", such as "alpha (m1)".
            request = new SideBySideComparisonRequest(
                SideBySideComparisonMode.ModelVsModel,
                prompt,
                new SideBySidePaneSpec(
                    $"{leftLane.Name} ({leftModel})",
                    leftLane.Name,
                    leftModel,
                    DefaultContextEngineEnabled),
                new SideBySidePaneSpec(
                    $"{rightLane.Name} ({rightModel})",
                    rightLane.Name,
                    rightModel,
                    DefaultContextEngineEnabled));
        }

        // The dialog is hidden before the callback is awaited, so the parent receives the request
        // with the dialog already closed.
        _open = false;
        _error = null;
        await OnStartComparison.InvokeAsync(request);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_open)
            return;

        // Clicking the backdrop closes the dialog. The inner element stops click propagation, so
        // clicks inside the dialog do not reach this handler.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-modal-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sc-modal sess-split-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "sbs-dialog-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));

        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "sess-split-dialog__header");
        builder.AddMarkupContent(12, "<h2 id=\"sbs-dialog-title\">Side-by-side comparison</h2>");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "sess-btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(17, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(18, "<p class=\"sess-muted\">Both models answer the same prompt at the same time. They can read the workspace.</p>");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sess-split-dialog__modes");
        builder.AddAttribute(22, "role", "radiogroup");
        builder.AddAttribute(23, "aria-label", "Comparison mode");
        // Each mode option is rendered inside its own region, so the helpers can reuse low
        // sequence numbers without clashing with the numbers in this method.
        RenderModeOption(builder, 24, SideBySideComparisonMode.ModelVsModel,
            "<span><strong>Model vs. Model</strong> · Same prompt and identical settings</span>");
        RenderModeOption(builder, 25, SideBySideComparisonMode.ContextEngineAbTest,
            "<span><strong>Context Engine test</strong> · Same model, Left ON vs. Right OFF</span>");
        builder.CloseElement();

        if (_mode == SideBySideComparisonMode.ContextEngineAbTest)
        {
            builder.AddMarkupContent(43,
                "<p class=\"sess-muted\">The same model runs with <strong>Context Engine ON</strong> on the left and " +
                "<strong>Context Engine OFF</strong> on the right. Shortcut <span class=\"sc-mono\">/context-engine-test</span>.</p>");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "sess-split-dialog__row");
            builder.AddMarkupContent(55, "<label for=\"sbs-single-lane\">Model / lane</label>");
            // Changing the lane in A/B mode also replaces the model ID with the default for that
            // lane, discarding any typed model.
            RenderLaneSelect(builder, 56, "sbs-single-lane", _leftLane, value =>
            {
                _leftLane = value;
                ResetLeftModel();
            });
            builder.AddMarkupContent(68, "<label for=\"sbs-single-model\">Model ID</label>");
            RenderModelInput(builder, 69, "sbs-single-model", _leftModel, value => _leftModel = value);
            builder.CloseElement();
        }
        else
        {
            // Shown only in model-vs-model mode, because here both panes share the single
            // DefaultContextEngineEnabled setting.
            builder.OpenElement(74, "p");
            builder.AddAttribute(75, "class", "sess-muted");
            builder.AddContent(76, "Both sides use identical settings (");
            builder.OpenElement(77, "strong");
            builder.AddContent(78, "Context Engine: ");
            builder.AddContent(79, DefaultContextEngineEnabled ? "ON" : "OFF");
            builder.CloseElement();
            builder.AddMarkupContent(80, " — change in Settings → Memory).");
            builder.CloseElement();

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "sess-split-dialog__sides");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "sess-split-dialog__side");
            builder.AddMarkupContent(86, "<label for=\"sbs-left-lane\">Left pane</label>");
            RenderLaneSelect(builder, 87, "sbs-left-lane", _leftLane, value =>
            {
                _leftLane = value;
                ResetLeftModel();
            });
            builder.AddMarkupContent(99, "<label for=\"sbs-left-model\">Left model ID</label>");
            RenderModelInput(builder, 100, "sbs-left-model", _leftModel, value => _leftModel = value);
            builder.CloseElement();

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "sess-split-dialog__side");
            builder.AddMarkupContent(108, "<label for=\"sbs-right-lane\">Right pane</label>");
            RenderLaneSelect(builder, 109, "sbs-right-lane", _rightLane, value =>
            {
                _rightLane = value;
                ResetRightModel();
            });
            builder.AddMarkupContent(121, "<label for=\"sbs-right-model\">Right model ID</label>");
            RenderModelInput(builder, 122, "sbs-right-model", _rightModel, value => _rightModel = value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "sess-split-dialog__row");
        builder.AddMarkupContent(129, "<label for=\"sbs-prompt\">Prompt</label>");
        builder.OpenElement(130, "textarea");
        builder.AddAttribute(131, "id", "sbs-prompt");
        builder.AddAttribute(132, "class", "sc-input");
        builder.AddAttribute(133, "rows", "4");
        builder.AddAttribute(134, "value", _prompt);
        // The binder writes each keystroke into _prompt. SetUpdatesAttributeName tells the
        // renderer that the browser updates "value", which keeps the textarea and _prompt in sync
        // across re-renders.
        builder.AddAttribute(135, "oninput", EventCallback.Factory.CreateBinder(this, value => _prompt = value, _prompt));
        builder.SetUpdatesAttributeName("value");
        // Captures the textarea so OnAfterRenderAsync can focus it.
        builder.AddElementReferenceCapture(136, reference => _promptInput = reference);
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(137, "p");
            builder.AddAttribute(138, "class", "sess-error");
            builder.AddAttribute(139, "role", "alert");
            builder.AddContent(140, _error);
            builder.CloseElement();
        }

        builder.OpenElement(141, "footer");
        builder.AddAttribute(142, "class", "sess-split-dialog__footer");
        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "class", "sess-btn sess-btn--primary");
        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        // The button label follows the current mode, and SubmitAsync branches on that same _mode.
        builder.AddContent(147, _mode == SideBySideComparisonMode.ContextEngineAbTest
            ? "Run Context Engine test"
            : "Run model comparison");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The class string keeps a trailing space when the option is inactive. The change handler only
    /// sets _mode, leaving lanes and models untouched, and the re-render then swaps the visible
    /// fields.
    /// </summary>
    private void RenderModeOption(RenderTreeBuilder builder, int sequence, SideBySideComparisonMode mode, string caption)
    {
        var active = _mode == mode;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "sess-split-dialog__mode " + (active ? "sess-split-dialog__mode--active" : ""));
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "radio");
        builder.AddAttribute(4, "name", "sbs-mode");
        builder.AddAttribute(5, "checked", active);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _mode = mode; }));
        builder.CloseElement();
        builder.AddMarkupContent(7, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Options are listed in SelectableLanes order and display "name (model)". If value matches no
    /// option name, the browser shows its own default selection, while the field keeps the
    /// unmatched name until submit falls back.
    /// </summary>
    private void RenderLaneSelect(RenderTreeBuilder builder, int sequence, string id, string value, Action<string> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "sess-lane-select");
        builder.AddAttribute(3, "value", value);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, onChange!, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var lane in SelectableLanes)
        {
            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", lane.Name);
            builder.AddContent(7, $"{lane.Name} ({lane.Model})");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds oninput, so onInput runs on every keystroke rather than on blur. Whitespace is trimmed
    /// later, in SubmitAsync.
    /// </summary>
    private void RenderModelInput(RenderTreeBuilder builder, int sequence, string id, string value, Action<string> onInput)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "sc-input");
        builder.AddAttribute(3, "value", value);
        builder.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, onInput!, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }
}

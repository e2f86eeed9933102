/*
 * Lets the user choose a coding lane by name, bound through Value and ValueChanged. A toggle
 * button shows the current selection and reports its state through aria-expanded. While the menu
 * is open it lists an optional automatic entry, whose value is the empty string, followed by the
 * lanes returned by CodingLaneSelections.ForPicker. Toggle, Close and every selection set
 * _focusToggle, and the next OnAfterRenderAsync uses that flag to return focus to the toggle
 * button. Escape closes an open menu, and keydown propagation is stopped at the wrapper so parents
 * do not see it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Routing;
using System.Linq;

namespace MileVan.App.Components.Shared;

public class ProviderPicker : ComponentBase
{
    private bool _open;
    private ElementReference _toggle;
    private bool _focusToggle;
    /// <summary>
    /// A unique id for each instance ties the toggle's aria-controls to the menu element; the "N"
    /// format gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _id = "providers-" + Guid.NewGuid().ToString("N");

    [Parameter] public string Value { get; set; } = "";
    [Parameter] public IReadOnlyList<CodingLane> Lanes { get; set; } = [];
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "Provider";
    [Parameter] public string AutomaticLabel { get; set; } = "Automatic · use my defaults";
    [Parameter] public bool IncludeAutomatic { get; set; }
    [Parameter] public bool OpenAbove { get; set; }

    /// <summary>
    /// A lane whose name matches Value supplies the label first. With no match, an empty Value
    /// shows AutomaticLabel when IncludeAutomatic is set and "Choose a provider" otherwise. A
    /// non-empty Value that matches no lane is shown as the raw name.
    /// </summary>
    private string SelectedLabel => Lanes.FirstOrDefault(l => l.Name == Value)?.SelectionLabel
        ?? (IncludeAutomatic && Value.Length == 0 ? AutomaticLabel : Value.Length == 0 ? "Choose a provider" : Value);
    private void Toggle() { _open = !_open; _focusToggle = true; }
    private void Close() { _open = false; _focusToggle = true; }
    private void KeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && _open) Close();
    }
    /// <summary>
    /// The menu is closed before the parent is notified, so the re-render triggered by the new
    /// value already has the menu collapsed.
    /// </summary>
    private async Task SelectAsync(string value) { Close(); await ValueChanged.InvokeAsync(value); }

    /// <summary>
    /// Focus is moved only after rendering, because the captured element reference is usable only
    /// once the element exists in the DOM.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusToggle) return;
        // The flag is cleared before awaiting, so each Toggle or Close causes exactly one focus
        // attempt. The catches ignore a disconnected circuit or a cancelled call.
        _focusToggle = false;
        try { await _toggle.FocusAsync(true); }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (TaskCanceledException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "provider-picker " + (OpenAbove ? "provider-picker--above" : ""));
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sc-select provider-picker__toggle");
        builder.AddAttribute(7, "aria-label", Label);
        builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(9, "aria-controls", _id);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // This captures the reference that OnAfterRenderAsync focuses.
        builder.AddElementReferenceCapture(11, value => _toggle = value);
        builder.AddContent(12, SelectedLabel);
        builder.AddContent(13, " ");
        builder.AddMarkupContent(14, "<span aria-hidden=\"true\">▾</span>");
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "provider-picker__menu");
            builder.AddAttribute(17, "id", _id);
            builder.AddAttribute(18, "role", "group");
            builder.AddAttribute(19, "aria-label", "Providers");
            if (IncludeAutomatic)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                // The automatic entry counts as pressed exactly when Value is empty.
                builder.AddAttribute(22, "aria-pressed", Value.Length == 0 ? "true" : "false");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync("")));
                builder.AddContent(24, AutomaticLabel);
                builder.CloseElement();
            }
            // ForPicker receives both the lanes and the current Value. Each lane it yields becomes
            // a button, pressed when its name equals Value.
            foreach (var lane in CodingLaneSelections.ForPicker(Lanes, Value))
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "aria-pressed", lane.Name == Value ? "true" : "false");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(lane.Name)));
                builder.AddContent(29, lane.SelectionLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

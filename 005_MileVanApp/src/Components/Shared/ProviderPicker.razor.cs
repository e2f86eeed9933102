/*
 * Renders a toggle button that shows the current provider choice and, when open, a group of
 * buttons: an optional automatic entry that selects the empty string, then one button per lane
 * from CodingLaneSelections.ForPicker. Choosing any entry closes the menu and reports the lane
 * name, or "" for automatic, through ValueChanged; Value itself is never changed here, so the
 * parent must pass the new value back in. Toggling, closing and choosing all set a flag so that
 * the next render moves keyboard focus back to the toggle. Escape closes an open menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Shared;

public class ProviderPicker : ComponentBase
{
    private bool _open;
    private bool _focusToggle;
    private ElementReference _toggle;
    /// <summary>
    /// Unique per instance, so each toggle's aria-controls points at its own menu even when several
    /// pickers share a page.
    /// </summary>
    private readonly string _id = $"providers-{Guid.NewGuid():N}";

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public IReadOnlyList<CodingLane> Lanes { get; set; } = [];

    [Parameter]
    public string Label { get; set; } = "Provider";

    [Parameter]
    public string AutomaticLabel { get; set; } = "Automatic · use my defaults";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public bool IncludeAutomatic { get; set; }

    [Parameter]
    public bool OpenAbove { get; set; }

    /// <summary>
    /// A lane whose Name equals Value wins. Otherwise an empty Value shows AutomaticLabel when that
    /// entry is offered, or "Choose a provider" when it is not. A non-empty Value with no matching
    /// lane shows the raw value, e.g. "x" shows "x".
    /// </summary>
    private string SelectedLabel =>
        Lanes.FirstOrDefault(l => l.Name == Value)?.SelectionLabel
        ?? (IncludeAutomatic && Value.Length == 0
            ? AutomaticLabel
            : Value.Length == 0 ? "Choose a provider" : Value);

    private void Toggle()
    {
        _open = !_open;
        // OnAfterRenderAsync reads this flag after the re-render and focuses the toggle.
        _focusToggle = true;
    }

    private void Close()
    {
        _open = false;
        _focusToggle = true;
    }

    private void KeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && _open) Close();
    }

    private async Task SelectAsync(string value)
    {
        // The menu is marked closed before the callback runs, so a re-render caused by the
        // parent's handler already shows it shut.
        Close();
        await ValueChanged.InvokeAsync(value);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusToggle)
            return;
        // The flag is cleared before the await, so a render that happens while focusing does not
        // start a second focus call.
        _focusToggle = false;
        try
        {
            // Focusing is best effort. A disconnected circuit or a cancelled JS call is ignored
            // rather than failing the render cycle.
            await _toggle.FocusAsync(preventScroll: true);
        }
        catch (Microsoft.JSInterop.JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "provider-picker " + (OpenAbove ? "provider-picker--above" : ""));
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        // Stops key presses, including Escape, from also reaching handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sc-select provider-picker__toggle");
        builder.AddAttribute(7, "aria-label", Label);
        builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(9, "aria-controls", _id);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // Fills the reference that OnAfterRenderAsync focuses.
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
                builder.AddAttribute(22, "aria-pressed", Value.Length == 0 ? "true" : "false");
                builder.AddAttribute(23, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync("")));
                builder.AddContent(24, AutomaticLabel);
                builder.CloseElement();
            }
            foreach (var lane in CodingLaneSelections.ForPicker(Lanes, Value))
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "aria-pressed", lane.Name == Value ? "true" : "false");
                builder.AddAttribute(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(lane.Name)));
                builder.AddContent(29, lane.SelectionLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

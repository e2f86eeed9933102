/*
 * Renders a combobox for choosing a model ID: a text input, an arrow button and, while open, a
 * listbox of options narrowed by the typed text, plus an entry that uses the typed text as is.
 * Focus, click and the arrow keys open the menu. Typing switches it into search mode and
 * highlights the first match. Enter, Tab or a click picks an option, closes the menu and reports
 * the choice through ValueChanged. Blur closes the menu after a delay, which any later open or
 * close cancels through a shared version counter. A JavaScript module, loaded on first render,
 * scrolls the active option into view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Shared;

public class ModelPicker : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Unique for each instance, so aria-controls and the option ids (this plus "-index") never
    /// collide when several pickers share a page.
    /// </summary>
    private readonly string _listId = "models-" + Guid.NewGuid().ToString("N");
    private ElementReference _element;
    private IJSObjectReference? _module;
    private string _query = "";
    private bool _open;
    /// <summary>
    /// Set once the user types; it decides whether the input shows _query or Value and whether
    /// Matches filters at all.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// Index into Matches of the highlighted option, or -1 for none; Open, Close and Search reset
    /// it.
    /// </summary>
    private int _active = -1;
    /// <summary>
    /// Open and Close bump this, and CloseLaterAsync checks it to learn whether anything happened
    /// during its delay.
    /// </summary>
    private int _blurVersion;

    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public IEnumerable<string> Models { get; set; } = Array.Empty<string>();
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool OpenAbove { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Value is put first even when Models lacks it, blanks are dropped and exact duplicates
    /// removed; only in typing mode is the list narrowed, by a case-insensitive substring test on
    /// the trimmed query, so " 4o" keeps both "gpt-4o" and "GPT-4O".
    /// </summary>
    private IReadOnlyList<string> Matches =>
        Models.Prepend(Value)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.Ordinal)
            .Where(m => !_typing|| m.Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "model-picker " + (OpenAbove ? "model-picker--above" : ""));
        builder.AddElementReferenceCapture(2, element => _element = element);

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "sc-input");
        builder.AddAttribute(5, "role", "combobox");
        builder.AddAttribute(6, "aria-label", "Model");
        builder.AddAttribute(7, "aria-autocomplete", "list");
        builder.AddAttribute(8, "aria-expanded", _open);
        builder.AddAttribute(9, "aria-controls", _listId);
        builder.AddAttribute(10, "aria-activedescendant", _active >= 0 ? $"{_listId}-{_active}" : null);
        builder.AddAttribute(11, "placeholder", "Choose or search models…");
        builder.AddAttribute(12, "value", _typing ? _query : Value);
        builder.AddAttribute(13, "disabled", Disabled);
        builder.AddAttribute(14, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, Open));
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        // Keys handled here stop at the input, so ancestors with their own keydown handlers don't
        // also react to arrows, Enter or Escape.
        builder.AddEventStopPropagationAttribute(18, "onkeydown", true);
        builder.AddAttribute(19, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseLaterAsync));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "model-picker__arrow");
        builder.AddAttribute(24, "aria-label", "Show models");
        builder.AddAttribute(25, "aria-expanded", _open);
        builder.AddAttribute(26, "disabled", Disabled);
        // Preventing the mousedown default keeps focus in the input, so a click on the arrow
        // doesn't blur it and queue a delayed close.
        builder.AddEventPreventDefaultAttribute(27, "onmousedown", true);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(29, "▾");
        builder.CloseElement();

        if (_open && !Disabled)
        {
            var matches = Matches;

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "model-picker__menu");
            builder.AddAttribute(32, "id", _listId);
            builder.AddAttribute(33, "role", "listbox");
            builder.AddAttribute(34, "aria-label", "Models");
            // For the same reason, a click on an option doesn't blur the input, and the option's
            // onclick runs while the menu is still rendered.
            builder.AddEventPreventDefaultAttribute(35, "onmousedown", true);

            for (var i = 0; i < matches.Count; i++)
            {
                var index = i;
                var model = matches[i];

                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                builder.AddAttribute(38, "tabindex", "-1");
                builder.AddAttribute(39, "role", "option");
                builder.AddAttribute(40, "id", $"{_listId}-{index}");
                builder.AddAttribute(41, "aria-selected", model == Value);
                builder.AddAttribute(42, "class", "model-picker__option " + (index == _active ? "is-active" : ""));
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(model)));
                builder.AddContent(44, model);
                builder.CloseElement();
            }

            if (matches.Count == 0)
                builder.AddMarkupContent(45, "<div class=\"model-picker__empty\">No matching models</div>");

            // Offers the trimmed text as a raw model ID when Models lacks it as an exact match; it
            // has no id, so arrow keys never highlight it.
            if (!string.IsNullOrWhiteSpace(_query) && !Models.Contains(_query.Trim(), StringComparer.Ordinal))
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "tabindex", "-1");
                builder.AddAttribute(49, "class", "model-picker__option");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(_query.Trim())));
                builder.AddContent(51, "Use model ID: ");
                builder.AddContent(52, _query.Trim());
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Imported once; later renders only ask the module to scroll.
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/modelPicker.js");
            await _module.InvokeVoidAsync("initialize", _element);
        }

        if (_open && _active >= 0 && _module is not null)
            await _module.InvokeVoidAsync("scrollActive", _element);
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit already gone
            }
        }
    }

    private void Open()
    {
        // Bumping the counter even when already open cancels a pending blur close, for example
        // when focus returns within 200 ms.
        _blurVersion++;

        if (_open)
            return;

        // A fresh open leaves search mode, so the full list shows.
        _typing = false;
        _query = "";
        _active = -1;
        _open = true;
    }

    private void Toggle()
    {
        if (_open)
            Close();
        else
            Open();
    }

    private void Close()
    {
        _blurVersion++;
        _open = false;
        _typing = false;
        _active = -1;
    }

    private async Task CloseLaterAsync()
    {
        // Say blur takes version 5; if focus comes back, Open makes it 6 and the check below
        // returns without closing.
        var version = ++_blurVersion;
        await Task.Delay(200);

        if (version != _blurVersion)
            return;

        Close();
        // This runs after the delay, outside the event's own render, so it must request a render
        // itself through the dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    private void Search(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _typing = true;
        _open = true;
        // Highlights the first match so that Enter picks it right away.
        _active = Matches.Count > 0 ? 0 : -1;
    }

    private async Task KeyAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            Close();
            return;
        }

        if (e.Key is "ArrowDown" or "ArrowUp")
        {
            Open();
            var direction = e.Key == "ArrowDown" ? 1 : -1;
            // With 3 matches, ArrowDown from 2 gives Clamp(3, 0, 2) = 2, and ArrowUp from -1 gives
            // 0; with no matches the index becomes 0, which the Enter branch rejects by its bounds
            // check.
            _active = Math.Clamp(_active + direction, 0, Math.Max(0, Matches.Count - 1));
            return;
        }

        // When nothing is highlighted, a single remaining match is taken.
        if (e.Key is "Enter" or "Tab" && _open)
        {
            var matches = Matches;
            if (_active >= 0 && _active < matches.Count)
                await SelectAsync(matches[_active]);
            else if (matches.Count == 1)
                await SelectAsync(matches[0]);
        }
    }

    private async Task SelectAsync(string model)
    {
        if (Disabled || string.IsNullOrWhiteSpace(model))
            return;

        // Closing first clears typing mode, so the input shows Value again once the parent passes
        // the new one back.
        Close();
        await ValueChanged.InvokeAsync(model);
    }
}

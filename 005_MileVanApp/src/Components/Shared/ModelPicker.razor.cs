/*
 * A Blazor combobox for choosing a model ID from a list or typing a free-form one. The render tree
 * draws an input, an arrow button and, while open, a listbox filtered by typed text. Focus, click,
 * input and key handlers change private state (_open, _typing, _query, _active), and each event
 * re-renders from that state. A JS module imported on first render gets the root element and list
 * id, scrolls the active option after later renders, and is released on disposal. A blur closes
 * the menu only after a delay, which any later open, close, blur or disposal cancels.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Shared;

public class ModelPicker : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public IEnumerable<string> Models { get; set; } = Array.Empty<string>();

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool OpenAbove { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    private ElementReference _element;
    /// <summary>
    /// Unique per instance, so several pickers on one page get distinct listbox and option ids for
    /// aria-controls and aria-activedescendant.
    /// </summary>
    private readonly string _listId = "models-" + Guid.NewGuid().ToString("N");
    private IJSObjectReference? _module;

    private string _query = "";
    private bool _open;
    private bool _typing;
    /// <summary>
    /// Index into Matches of the highlighted option; -1 means none.
    /// </summary>
    private int _active = -1;
    private bool _disposed;
    /// <summary>
    /// Bumped by every open, close, blur and disposal; a delayed close runs only if this still
    /// equals the value it captured.
    /// </summary>
    private int _blurVersion;

    private IReadOnlyList<string> Matches
    {
        get
        {
            // Value goes first, blanks are dropped and duplicates removed by exact comparison, so
            // Value "b" with Models ["a","b"," "] gives ["b","a"]. The case-insensitive filter on
            // the trimmed query applies only while _typing, so a freshly opened menu lists
            // everything.
            return (Models.Prepend(Value).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.Ordinal)
                .Where(m => !_typing || (m).Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "model-picker " + (OpenAbove ? "model-picker--above" : ""));
        builder.AddElementReferenceCapture(2, value => _element = value);

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "sc-input");
        builder.AddAttribute(5, "role", "combobox");
        builder.AddAttribute(6, "aria-label", "Model");
        builder.AddAttribute(7, "aria-autocomplete", "list");
        builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(9, "aria-controls", _listId);
        // A null value leaves the attribute out when nothing is highlighted.
        builder.AddAttribute(10, "aria-activedescendant", _active >= 0 ? $"{_listId}-{_active}" : null);
        builder.AddAttribute(11, "placeholder", "Choose or search models…");
        // Shows the typed text while searching, otherwise the bound Value.
        builder.AddAttribute(12, "value", _typing ? _query : Value);
        builder.AddAttribute(13, "disabled", Disabled);
        builder.AddAttribute(14, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, Open));
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        builder.AddEventStopPropagationAttribute(18, "onkeydown", true);
        builder.AddAttribute(19, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseLaterAsync));
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "model-picker__arrow");
        builder.AddAttribute(24, "aria-label", "Show models");
        builder.AddAttribute(25, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(26, "disabled", Disabled);
        // Cancelling mousedown keeps focus in the input, so clicking the arrow or the menu does
        // not blur it and start the delayed close.
        builder.AddEventPreventDefaultAttribute(27, "onmousedown", true);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(29, "▾");
        builder.CloseElement();

        // Disabled hides the menu even while _open is still true.
        if (_open && !Disabled)
        {
            var matches = Matches;
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "model-picker__menu");
            builder.AddAttribute(32, "id", _listId);
            builder.AddAttribute(33, "role", "listbox");
            builder.AddAttribute(34, "aria-label", "Models");
            builder.AddEventPreventDefaultAttribute(35, "onmousedown", true);

            for (var i = 0; i < matches.Count; i++)
            {
                // Per-iteration locals; the onclick lambda captures this iteration's model.
                var index = i;
                var model = matches[i];
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                builder.AddAttribute(38, "tabindex", "-1");
                builder.AddAttribute(39, "role", "option");
                builder.AddAttribute(40, "id", $"{_listId}-{index}");
                builder.AddAttribute(41, "aria-selected", model == Value ? "true" : "false");
                builder.AddAttribute(42, "class", "model-picker__option " + (index == _active ? "is-active" : ""));
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(model)));
                builder.AddContent(44, model);
                builder.CloseElement();
            }

            if (matches.Count == 0)
                builder.AddMarkupContent(45, "<div class=\"model-picker__empty\">No matching models</div>");

            // Offers the trimmed query as a free-form ID when Models lacks it exactly, e.g. " x1 "
            // adds "Use model ID: x1". It is not part of Matches, so _active and Enter/Tab never
            // point at it; only a click selects it.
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
        if (_disposed)
            return;

        // The element reference is only usable after the first render, so the module is set up
        // here.
        if (firstRender)
            await InitializeAsync();

        // After each render with an open menu and a highlighted option, the module scrolls it into
        // view; a disconnect is ignored.
        if (!_disposed && _open && _active >= 0 && _module is { } module)
        {
            try
            {
                await module.InvokeVoidAsync("scrollActive", _element);
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    /// <summary>
    /// _disposed is checked after each await because disposal can run in between. In that case, or
    /// on a disconnect, the local stays non-null and finally releases it; only on success does
    /// ownership move to _module, with the local cleared so finally skips the release.
    /// </summary>
    private async Task InitializeAsync()
    {
        IJSObjectReference? module = null;
        try
        {
            module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/modelPicker.js");
            if (_disposed)
                return;

            await module.InvokeVoidAsync("initialize", _element, _listId);
            if (_disposed)
                return;

            _module = module;
            module = null;
        }
        catch (JSDisconnectedException)
        {
        }
        finally
        {
            if (module is not null)
                await ReleaseModuleAsync(module);
        }
    }

    /// <summary>
    /// The _blurVersion bump cancels a pending delayed close; _module is cleared before awaiting so
    /// the module is released once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        _blurVersion++;
        _element = default;

        var module = _module;
        _module = null;

        if (module is not null)
            await ReleaseModuleAsync(module);
    }

    /// <summary>
    /// Asks the module to drop its state for this list id, then disposes the JS reference even if
    /// that call fails; disconnects are swallowed in both steps.
    /// </summary>
    private async ValueTask ReleaseModuleAsync(IJSObjectReference module)
    {
        try
        {
            await module.InvokeVoidAsync("dispose", _listId);
        }
        catch (JSDisconnectedException)
        {
        }
        finally
        {
            try
            {
                await module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    private void Open()
    {
        // Incremented even when already open, so refocusing within the blur delay keeps the menu
        // open.
        _blurVersion++;
        if (_open)
            return;
        // Clearing _typing shows the full unfiltered list on opening.
        _typing = false;
        _query = "";
        _active = -1;
        _open = true;
    }

    private void Toggle()
    {
        if (_open) Close(); else Open();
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
        // Waits 200 ms, then closes only if no open, close, blur or disposal changed the counter
        // meanwhile.
        var version = ++_blurVersion;
        await Task.Delay(200);
        if (!_disposed && version == _blurVersion)
            Close();
    }

    private void Search(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _typing = true;
        _open = true;
        // Highlights the first match after each keystroke, or none when nothing matches.
        _active = Matches.Count > 0 ? 0 : -1;
    }

    private async Task KeyAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Close(); return; }
        if (e.Key is "ArrowDown" or "ArrowUp")
        {
            Open();
            // Open resets _active to -1 when the menu was closed, so ArrowDown then lands on 0.
            // With 3 matches and _active 2, ArrowDown stays 2. With no matches the upper bound is
            // 0, and Enter then fails the range check below.
            _active = Math.Clamp(_active + (e.Key == "ArrowDown" ? 1 : -1), 0, Math.Max(0, Matches.Count - 1));
        }
        if (e.Key is "Enter" or "Tab" && _open)
        {
            var matches = Matches;
            // With no valid highlight, a single remaining match is still taken.
            if (_active >= 0 && _active < matches.Count)
                await SelectAsync(matches[_active]);
            else if (matches.Count == 1)
                await SelectAsync(matches[0]);
        }
    }

    private async Task SelectAsync(string model)
    {
        // Blank or disabled selections are ignored. Close runs before notifying the parent, and
        // the input shows the new choice only once the parent passes it back as Value.
        if (Disabled || string.IsNullOrWhiteSpace(model))
            return;
        Close();
        await ValueChanged.InvokeAsync(model);
    }
}

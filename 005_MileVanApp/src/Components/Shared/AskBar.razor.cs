/*
 * A form that starts a new chat from typed or example text and then opens that chat's session
 * page. The input is bound to _text on every keystroke. Submitting does not post the page; it runs
 * SubmitAsync, which blocks re-entry, calls AppState.StartChatAsync, clears the text and navigates
 * on success. If the call throws, the text is kept and the exception message is shown as an alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.Hosting;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

public class AskBar : ComponentBase
{
    [Parameter] public string Label { get; set; } = "Ask Lanverel Code";
    [Parameter] public string Placeholder { get; set; } = "Ask for anything, or describe a setting to change…";
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public IReadOnlyList<string> Examples { get; set; } = Array.Empty<string>();
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Holds the current request text. Typing and the example buttons both write to it.
    /// </summary>
    private string _text = "";
    private string? _error;
    /// <summary>
    /// True while StartChatAsync is running. It disables the input and buttons and makes a second
    /// submit return early.
    /// </summary>
    private bool _busy;

    private async Task SubmitAsync()
    {
        // Submitting does nothing if a request is running, the bar is disabled, or the text is
        // empty or whitespace-only.
        if (_busy || Disabled || string.IsNullOrWhiteSpace(_text)) return;
        _busy = true; _error = null;
        try
        {
            var info = await State.StartChatAsync(_text);
            // The text is cleared only after a successful start. When the call throws, this line
            // is skipped, so the text stays in the box as the error message says.
            _text = "";
            Nav.NavigateTo(AppNavigation.SessionUrl(info.Id));
        }
        catch (Exception ex) { _error = ex.Message + " Your request was kept."; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "form");
        __builder.AddAttribute(1, "class", "sc-ask");
        __builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        // Stops the browser's own form submission, so only SubmitAsync handles the submit.
        __builder.AddEventPreventDefaultAttribute(3, "onsubmit", true);
        __builder.AddAttribute(4, "aria-label", Label);
        __builder.OpenElement(5, "input");
        __builder.AddAttribute(6, "class", "sc-ask__input");
        __builder.AddAttribute(7, "aria-label", Label);
        __builder.AddAttribute(8, "placeholder", Placeholder);
        __builder.AddAttribute(9, "disabled", _busy || Disabled);
        // The 4000-character limit applies only to typing in the browser. SubmitAsync does not
        // check the length itself.
        __builder.AddAttribute(10, "maxlength", "4000");
        __builder.AddAttribute(11, "value", BindConverter.FormatValue(_text));
        // Updating on every input event keeps the Ask button's disabled state in step with the
        // text as it is typed.
        __builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenElement(14, "button");
        __builder.AddAttribute(15, "type", "submit");
        __builder.AddAttribute(16, "class", "sc-btn sc-btn--primary sc-ask__send");
        __builder.AddAttribute(17, "disabled", _busy || Disabled || string.IsNullOrWhiteSpace(_text));
        __builder.AddContent(18, _busy ? "Opening…" : "Ask");
        __builder.CloseElement();
        __builder.CloseElement();
        if (Examples.Count > 0)
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "sc-ask__examples");
            foreach (var example in Examples)
            {
                __builder.OpenElement(21, "button");
                __builder.AddAttribute(22, "type", "button");
                __builder.AddAttribute(23, "class", "sc-ask__example");
                __builder.AddAttribute(24, "disabled", _busy || Disabled);
                // An example click only fills the text box and does not submit. Each lambda
                // captures its own example because foreach gives each iteration a fresh variable.
                __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _text = example; }));
                __builder.AddContent(26, example);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        if (_error is not null)
        {
            __builder.OpenElement(27, "p");
            __builder.AddAttribute(28, "class", "sc-muted sc-ask__error");
            __builder.AddAttribute(29, "role", "alert");
            __builder.AddContent(30, _error);
            __builder.CloseElement();
        }
    }
}

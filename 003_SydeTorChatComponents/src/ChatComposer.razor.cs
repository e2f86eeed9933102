/*
 * Renders a chat input box as a Blazor component, built by hand with a render tree: an optional
 * slash-command popup, a textarea, a toolbar with Stop and Send buttons, and an optional hint. The
 * private _value holds the shown text. OnParametersSet adopts parent changes to Value, while
 * typing and accepted commands go through SetValueAsync, which updates state, recomputes the popup
 * matches and raises ValueChanged. Key presses either move through the popup while it is open or
 * send and stop. SendAsync trims the text, clears the box and then raises OnSend.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

// The input line: autosizing textarea, Enter sends, Esc stops, toolbar plus
// Stop/Send buttons (Send can stay visible while a turn runs). Autosize and
// Enter handling hook in via data attributes on the textarea.
public class ChatComposer : ComponentBase
{
    /// <summary>
    /// Filled by the element reference capture during rendering, so it only points at the textarea
    /// after the first render.
    /// </summary>
    private ElementReference _textarea;
    /// <summary>
    /// Last text either received from the parent or pushed to it; comparing against it tells a
    /// parent echo from a real external change.
    /// </summary>
    private string? _lastParameterValue;
    /// <summary>
    /// Position in _matches of the highlighted command; it is reset to 0 whenever it falls out of
    /// range.
    /// </summary>
    private int _slashIndex;
    /// <summary>
    /// Set by Esc while the popup is open and hides the popup even though matches remain; typing,
    /// accepting a command, sending or an external value change clear it.
    /// </summary>
    private bool _slashDismissed;
    private string _value = "";

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "";
    [Parameter] public bool IsRunning { get; set; }
    /// <summary>Keep the Send button visible while a turn runs.</summary>
    [Parameter] public bool ShowSendWhileRunning { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool HasAttachments { get; set; }
    [Parameter] public string SendLabel { get; set; } = "Send";
    [Parameter] public EventCallback<string> OnSend { get; set; }
    [Parameter] public EventCallback OnStop { get; set; }
    [Parameter] public RenderFragment? Toolbar { get; set; }
    [Parameter] public RenderFragment? Hint { get; set; }
    [Parameter] public IReadOnlyList<SlashCommand>? SlashCommands { get; set; }
    /// <summary>A smaller composer, e.g. beside other panels.</summary>
    [Parameter] public bool Compact { get; set; }
    /// <summary>Blocks sending only; the text can still be edited.</summary>
    [Parameter] public bool SendDisabled { get; set; }

    /// <summary>Empty until a <c>/</c> opens the commands popup while typing;
    /// the popup renders prefix matches first, then substring matches.</summary>
    private IReadOnlyList<SlashCommand> _matches = System.Array.Empty<SlashCommand>();

    /// <summary>
    /// With Disabled and IsRunning set, this gives "chat-composer chat-composer--disabled
    /// chat-composer--running".
    /// </summary>
    private string RootClass =>
        "chat-composer" +
        (Disabled ? " chat-composer--disabled" : "") +
        (Compact ? " chat-composer--compact" : "") +
        (IsRunning ? " chat-composer--running" : "");

    /// <summary>
    /// Both rendering and key handling read this, so the popup's visibility and its keyboard
    /// capture always agree.
    /// </summary>
    private bool PopupOpen => !Disabled && !_slashDismissed && _matches.Count > 0;

    /// <summary>Focus the text line (after cancel-edit, conversation switch, …).</summary>
    public async Task FocusAsync()
        => await ChatJs.InvokeVoidAsync(JS, "focus", _textarea);

    protected override void OnParametersSet()
    {
        // A null Value counts as empty text.
        var incoming = Value ?? "";
        // Adopt external changes only when the parent hasn't just echoed our
        // own keystroke back (two-way binding updates a param round-trip late,
        // so only adopt when it actually differs from what we last saw).
        if (!string.Equals(incoming, _lastParameterValue, System.StringComparison.Ordinal))
        {
            _lastParameterValue = incoming;
            // Typing "hi" sets both fields to "hi" in SetValueAsync, so the echoed "hi" changes
            // nothing; a parent-supplied "draft" differs from both fields and replaces the text.
            if (!string.Equals(incoming, _value, System.StringComparison.Ordinal))
            {
                _value = incoming;
                _slashDismissed = false;
            }
        }
        // Runs on every parameter set, not only on value changes, because SlashCommands or
        // Disabled may have changed too.
        RefreshMatches();
    }

    /// <summary>Tolerate a leading slash in command names.</summary>
    private static string NormalizeName(string name) => name.TrimStart('/');

    /// <summary>Prefix matches before substring matches, case-insensitive in
    /// both; hidden once whitespace follows the name (arguments).</summary>
    private void RefreshMatches()
    {
        var commands = SlashCommands;
        // No popup without commands, without a leading '/', or once whitespace follows the slash;
        // for example "/help me" already has arguments and clears the matches.
        if (commands == null || commands.Count == 0
            || _value.Length == 0 || _value[0] != '/'
            || _value.AsSpan(1).IndexOfAny(" \t\r\n") >= 0)
        {
            _matches = System.Array.Empty<SlashCommand>();
            _slashIndex = 0;
            return;
        }
        // A lone "/" gives an empty prefix, which every name starts with, so all commands show in
        // their given order.
        var prefix = _value[1..];
        // With names "help" and "shell" and text "/he", "help" is a prefix match and "shell" only
        // contains "he", giving the order help, shell; a name stored as "/help" matches the same
        // way.
        _matches = commands
            .Where(c => NormalizeName(c.Name).StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            .Concat(commands.Where(c =>
                !NormalizeName(c.Name).StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) &&
                NormalizeName(c.Name).Contains(prefix, System.StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Keeps the highlight valid when a longer query shrinks the list.
        if (_slashIndex >= _matches.Count) _slashIndex = 0;
    }

    private async Task SetValueAsync(string text)
    {
        // Writing _lastParameterValue as well means the late parameter echo of this same text is
        // ignored in OnParametersSet.
        _value = text;
        _lastParameterValue = text;
        RefreshMatches();
        await ValueChanged.InvokeAsync(text);
    }

    private async Task OnInputAsync(ChangeEventArgs e)
    {
        // Any keystroke reopens a dismissed popup and highlights the first match again.
        _slashDismissed = false;
        _slashIndex = 0;
        await SetValueAsync(e.Value?.ToString() ?? "");
    }

    private async Task AcceptSlashAsync(SlashCommand command)
    {
        _slashDismissed = false;
        // The trailing space makes RefreshMatches treat the rest as arguments, which empties the
        // matches and closes the popup.
        await SetValueAsync("/" + NormalizeName(command.Name) + " ");
        await FocusAsync();
    }

    /// <summary>Arrow/Tab/Enter/Esc drive the commands popup while it's open;
    /// otherwise Enter sends and Esc stops a running turn.</summary>
    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Never act mid-IME-composition.
        if (e.IsComposing || e.Key == "Process") return;

        if (PopupOpen)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    // Wraps around: with 3 matches, Down from 2 goes to 0; in the next case Up
                    // from 0 gives (0 - 1 + 3) % 3 = 2.
                    _slashIndex = (_slashIndex + 1) % _matches.Count;
                    return;
                case "ArrowUp":
                    _slashIndex = (_slashIndex - 1 + _matches.Count) % _matches.Count;
                    return;
                case "Tab":
                    await AcceptSlashAsync(_matches[_slashIndex]);
                    return;
                case "Enter":
                    if (!e.ShiftKey)
                    {
                        await AcceptSlashAsync(_matches[_slashIndex]);
                        return;
                    }
                    // Leaving the switch reaches the checks below, where Shift blocks sending, so
                    // the textarea keeps its own newline.
                    break; // shift+enter falls through — inserts a newline
                case "Escape":
                    _slashDismissed = true;
                    return;
            }
        }

        // Outside the popup, Esc only stops a running turn; SendAsync checks Disabled,
        // SendDisabled and empty text again itself.
        if (e.Key == "Escape" && IsRunning)
            await OnStop.InvokeAsync();
        else if (e.Key == "Enter" && !e.ShiftKey && !Disabled)
            await SendAsync();
    }

    private async Task SendAsync()
    {
        // Whitespace-only text with no attachments is dropped; with attachments, an empty string
        // is sent.
        var text = (_value ?? "").Trim();
        if ((text.Length == 0 && !HasAttachments) || Disabled || SendDisabled) return;
        _slashDismissed = false;
        // The box is cleared before OnSend runs, so the parent sees an empty Value while it
        // handles the message.
        await SetValueAsync(string.Empty);
        await OnSend.InvokeAsync(text);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants, so the diff can match elements across renders;
        // every popup item reuses 6 through 20.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);

        if (PopupOpen)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "chat-slash");
            builder.AddAttribute(4, "role", "listbox");
            builder.AddAttribute(5, "aria-label", "Commands");
            for (var i = 0; i < _matches.Count; i++)
            {
                var index = i;
                var command = _matches[i];
                // Highlighted item; aria-selected and the active class below follow it.
                var active = index == _slashIndex;
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "type", "button");
                builder.AddAttribute(8, "role", "option");
                builder.AddAttribute(9, "aria-selected", active ? "true" : "false");
                builder.AddAttribute(10, "class", "chat-slash__item " + (active ? " chat-slash__item--active" : ""));
                // Cancelling mousedown stops the click from taking focus away from the textarea,
                // so the caret stays in the input after a command is picked.
                builder.AddEventPreventDefaultAttribute(11, "onmousedown", true);
                builder.AddAttribute(12, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptSlashAsync(command)));
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "chat-slash__name");
                builder.AddContent(15, "/");
                builder.AddContent(16, NormalizeName(command.Name));
                builder.CloseElement();
                builder.AddMarkupContent(17, " ");
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "chat-slash__desc");
                builder.AddContent(20, command.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(21, "textarea");
        builder.AddAttribute(22, "class", "chat-composer__input");
        builder.AddAttribute(23, "rows", "1");
        builder.AddAttribute(24, "data-sm-autosize", "true");
        builder.AddAttribute(25, "data-sm-enter-submits", "true");
        // A null value leaves the attribute out of the markup, so it only exists while the popup
        // is open.
        builder.AddAttribute(26, "data-chat-slash-open", PopupOpen ? "true" : null);
        builder.AddAttribute(27, "aria-label", Placeholder ?? "Message");
        builder.AddAttribute(28, "placeholder", Placeholder);
        builder.AddAttribute(29, "disabled", Disabled);
        // The value is written one way from _value, and oninput feeds edits back through
        // OnInputAsync.
        builder.AddAttribute(30, "value", _value);
        builder.AddAttribute(31, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        builder.AddAttribute(32, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddElementReferenceCapture(33, reference => _textarea = reference);
        builder.CloseElement();
        // Markup spaces keep the inline whitespace between the elements.
        builder.AddMarkupContent(34, " ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "chat-composer__bar");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "chat-composer__toolbar");
        builder.AddContent(39, Toolbar);
        builder.CloseElement();

        // The Stop button reuses the send-button class plus a modifier and raises OnStop directly.
        if (IsRunning)
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "chat-composer__send chat-composer__send--stop");
            builder.AddAttribute(43, "title", "Stop (Esc)");
            builder.AddAttribute(44, "aria-label", "Stop");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStop));
            builder.AddMarkupContent(46, "<span class=\"chat-composer__stop-shape\" aria-hidden=\"true\"></span>");
            builder.AddMarkupContent(47, "<span>Stop</span>");
            builder.CloseElement();
        }

        // While a turn runs, Stop and Send appear together only if ShowSendWhileRunning is set.
        if (!IsRunning || ShowSendWhileRunning)
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "chat-composer__send");
            builder.AddAttribute(51, "title", SendLabel + " (Enter)");
            builder.AddAttribute(52, "aria-label", SendLabel);
            // Matches the guard in SendAsync, so a disabled button and an ignored Enter press
            // happen under the same conditions.
            builder.AddAttribute(53, "disabled", Disabled || SendDisabled || (!HasAttachments && string.IsNullOrWhiteSpace(_value)));
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
            builder.OpenElement(55, "span");
            builder.AddContent(56, SendLabel);
            builder.CloseElement();
            builder.AddMarkupContent(57, "<span aria-hidden=\"true\">↑</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The hint wrapper is only emitted when a Hint fragment is supplied.
        if (Hint != null)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "chat-composer__hint");
            builder.AddContent(60, Hint);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

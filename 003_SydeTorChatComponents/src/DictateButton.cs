using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// A composer button that turns dictation on and off (ADR-0019): the host's own
/// recognizer behind <see cref="IDictationLauncher"/> when one is available, else the
/// browser's Web Speech API. Transcripts land in the target textarea. The kit itself
/// never listens without a click.
/// </summary>
public class DictateButton : ComponentBase, IAsyncDisposable
{
    private DotNetObjectReference<DictateButton>? _self;
    private bool _listening;
    private string? _message;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>CSS selector for the composer textarea the transcript lands in.</summary>
    [Parameter, EditorRequired] public string TargetSelector { get; set; } = "";

    [Parameter] public string? Class { get; set; }

    [Parameter] public bool Disabled { get; set; }

    /// <summary>When set, renders a "Dictate"/"Listening…" text label beside the icon.</summary>
    [Parameter] public bool ShowLabel { get; set; }

    private string Title => _listening ? "Stop dictating" : "Dictate (talk instead of type)";

    /// <summary>
    /// Resolved on each access, so a launcher registered or made available later is used on the
    /// next click.
    /// </summary>
    private IDictationLauncher? Launcher => Services.GetService(typeof(IDictationLauncher)) as IDictationLauncher;

    private async Task ToggleAsync()
    {
        // Each click clears the previous hint, so a stale error does not outlive a retry.
        _message = null;
        // Created once and reused, so every start call hands the script the same reference.
        _self ??= DotNetObjectReference.Create(this);
        try
        {
            if (_listening)
            {
                await JS.InvokeVoidAsync("chatComponents.dictation.stop", TargetSelector);
                // Clears listening only after stop succeeds; if stop throws, the button stays in
                // the listening state.
                _listening = false;
                return;
            }

            // A host launcher (a native app, a plugin) wins; it captures the utterance and
            // hands it back to the focused composer, so there is nothing to stop and
            // this button stays idempotent (ADR-0019).
            if (Launcher is { IsAvailable: true } launcher)
            {
                // If the composer cannot be focused the launcher is not started, since its
                // transcript goes to the focused element.
                if (!await JS.InvokeAsync<bool>("chatComponents.dictation.focusTarget", TargetSelector))
                    return;
                // A false start shows the launcher's manual hint; the listening flag is never set
                // on this path.
                if (!await launcher.StartAsync())
                    _message = launcher.ManualHint;
                return;
            }

            // A false result means the browser has no usable speech recognizer.
            if (await JS.InvokeAsync<bool>("chatComponents.dictation.start", TargetSelector, _self))
                _listening = true;
            else
                _message = "Dictation isn't available in this browser. Use your device's dictation, "
                         + "or try Chrome or Edge.";
        }
        catch (JSException)
        {
            _message = "Dictation could not start here.";
        }
    }

    /// <summary>
    /// Called from script outside the renderer's context, so state changes go through InvokeAsync.
    /// </summary>
    [JSInvokable]
    public Task OnDictationEnded() => InvokeAsync(() =>
    {
        // The engine ended on its own (silence timeout, or the user picked dictation up mid-way).
        _listening = false;
        StateHasChanged();
    });

    [JSInvokable]
    public Task OnDictationError(string error) => InvokeAsync(() =>
    {
        _listening = false;
        // Permission and silence errors get specific advice; any other code is shown verbatim in
        // brackets.
        _message = error switch
        {
            "not-allowed" or "service-not-allowed" => "Allow microphone access for this site to dictate.",
            "no-speech" => "Didn't hear anything. Try again.",
            _ => "Dictation stopped (" + error + ").",
        };
        StateHasChanged();
    });

    public async ValueTask DisposeAsync()
    {
        // Only an active browser session is stopped; failures are ignored because the circuit or
        // target may already be gone during teardown.
        if (_listening)
        {
            try { await JS.InvokeVoidAsync("chatComponents.dictation.stop", TargetSelector); }
            catch (JSDisconnectedException) { } // circuit already gone
            catch (JSException) { }             // element no longer in the DOM
        }

        _self?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A null Class adds nothing after the base and state classes.
        builder.AddAttribute(2, "class", "chat-dictate " + (_listening ? "chat-dictate--listening " : "") + Class);
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "aria-label", Title);
        builder.AddAttribute(5, "aria-pressed", _listening ? "true" : "false");
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.AddMarkupContent(8,
            "<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" aria-hidden=\"true\" fill=\"none\" "
            + "stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
            + "<rect x=\"9\" y=\"3\" width=\"6\" height=\"11\" rx=\"3\"></rect>"
            + "<path d=\"M5 11a7 7 0 0 0 14 0\"></path>"
            + "<line x1=\"12\" y1=\"18\" x2=\"12\" y2=\"21\"></line></svg>");

        if (ShowLabel)
        {
            builder.OpenElement(9, "span");
            builder.AddContent(10, _listening ? "Listening…" : "Dictate");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The hint is a sibling after the button, not inside it, so the button's accessible name
        // stays the title.
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "chat-dictate__hint");
            builder.AddAttribute(13, "role", "status");
            builder.AddContent(14, _message);
            builder.CloseElement();
        }
    }
}

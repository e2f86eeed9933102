/*
 * A toggle button that starts or stops speech dictation into the element matched by
 * TargetSelector. A click runs ToggleAsync. If dictation is active, it asks the script to stop.
 * Otherwise it uses a registered launcher that reports IsAvailable, after focusing the target, and
 * failing that it starts browser recognition, passing a DotNetObjectReference so the script can
 * call OnDictationEnded and OnDictationError. _listening drives the button's class, title,
 * aria-pressed and label, while _message is a hint shown after the button until the next click.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SydeTor.Chat.Components;

/// <summary>
/// A microphone toggle that dictates into another element's current value.
///
/// An available <see cref="IDictationLauncher"/> is preferred; otherwise the browser's own speech
/// recognition listens. Speech only ever becomes ordinary text in the target element.
/// </summary>
public class DictateButton : ComponentBase, IAsyncDisposable
{
    private const string MicrophoneIcon =
        "<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
        + "<rect x=\"9\" y=\"3\" width=\"6\" height=\"11\" rx=\"3\"></rect>"
        + "<path d=\"M5 11a7 7 0 0 0 14 0\"></path>"
        + "<line x1=\"12\" y1=\"18\" x2=\"12\" y2=\"21\"></line></svg>";

    [Microsoft.AspNetCore.Components.Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Used only to resolve the launcher on each click, so an unregistered launcher yields null
    /// instead of failing injection.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// An optional launcher that takes precedence over the browser's dictation when it is available.
    /// </summary>
    private IDictationLauncher? Launcher => Services.GetService(typeof(IDictationLauncher)) as IDictationLauncher;

    /// <summary>
    /// Created on the first click and reused, so the script always calls back into the same
    /// reference; it is released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<DictateButton>? _self;
    /// <summary>
    /// Set only when browser recognition starts. The launcher path leaves it false, so the next
    /// click takes the start path again.
    /// </summary>
    private bool _listening;
    private string? _message;

    /// <summary>The element receiving the dictation, eg "[data-chat-input=browser]".</summary>
    [Microsoft.AspNetCore.Components.Parameter, Microsoft.AspNetCore.Components.EditorRequired]
    public string TargetSelector { get; set; } = "";

    [Microsoft.AspNetCore.Components.Parameter] public string? Class { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public bool Disabled { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public bool ShowLabel { get; set; }

    private string Title => _listening ? "Stop dictating" : "Dictate (talk instead of type)";

    private async Task ToggleAsync()
    {
        // Each click clears the previous hint, so a stale error never outlives a new attempt.
        _message = null;
        _self ??= DotNetObjectReference.Create(this);
        try
        {
            if (_listening)
            {
                // If this call throws a JSException, the catch below runs before the next line, so
                // _listening stays true.
                await JS.InvokeVoidAsync("chatComponents.dictation.stop", TargetSelector);
                _listening = false;
                return;
            }

            var launcher = Launcher;
            if (launcher is { IsAvailable: true })
            {
                // When the script reports it could not focus the target, nothing starts and no
                // hint is shown.
                if (!await JS.InvokeAsync<bool>("chatComponents.dictation.focusTarget", TargetSelector)) return;
                // A launcher that declines to start leaves its ManualHint as the hint.
                if (!await launcher.StartAsync()) _message = launcher.ManualHint;
                return;
            }

            if (await JS.InvokeAsync<bool>("chatComponents.dictation.start", TargetSelector, _self))
            {
                _listening = true;
            }
            else
            {
                _message = "Dictation isn't available in this browser. Use your device's dictation, "
                         + "or try Chrome or Edge.";
            }
        }
        catch (JSException)
        {
            // Only JSException is caught, so any other exception from the launcher or interop
            // reaches the caller.
            _message = "Dictation could not start here.";
        }
    }

    /// <summary>
    /// The script calls this outside a UI event, so the update is marshalled through InvokeAsync
    /// and StateHasChanged is needed to rerender.
    /// </summary>
    [JSInvokable]
    public Task OnDictationEnded() => InvokeAsync(() => { _listening = false; StateHasChanged(); });

    [JSInvokable]
    public Task OnDictationError(string error) => InvokeAsync(() =>
    {
        _listening = false;
        // Permission codes map to the microphone hint and "no-speech" maps to a retry hint; any
        // other code is echoed, e.g. "network" gives "Dictation stopped (network).".
        _message = error == "not-allowed" || error == "service-not-allowed"
            ? "Allow microphone access for this site to dictate."
            : error == "no-speech" ? "Didn't hear anything. Try again."
            : $"Dictation stopped ({error}).";
        StateHasChanged();
    });

    public async ValueTask DisposeAsync()
    {
        if (_listening)
        {
            // A disconnected circuit or script failure is swallowed so the reference below is
            // still disposed.
            try { await JS.InvokeVoidAsync("chatComponents.dictation.stop", TargetSelector); }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }
        _self?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A null Class adds nothing, giving "chat-dictate " or "chat-dictate
        // chat-dictate--listening ".
        builder.AddAttribute(2, "class", "chat-dictate " + (_listening ? "chat-dictate--listening " : "") + Class);
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "aria-label", Title);
        builder.AddAttribute(5, "aria-pressed", _listening ? "true" : "false");
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.AddMarkupContent(8, MicrophoneIcon);
        if (ShowLabel)
        {
            builder.OpenElement(9, "span");
            builder.AddContent(10, _listening ? "Listening…" : "Dictate");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The hint is a sibling after the button with role status, so it is announced without
        // moving focus.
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

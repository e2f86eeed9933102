using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.RemoteControl.Agent;

namespace MileVan.App.Components.Shared;

/// <summary>
/// The settings' authorization test: tries the saved Mac account and password in a real system prompt and
/// tells whether the system accepted them.
/// </summary>
public sealed class AuthorizationTestPanel : ComponentBase
{
    [Inject] private IDesktopAuthorizationTest Test { get; set; } = null!;

    private bool _busy;
    private DesktopAuthorizationTestResult? _result;

    /// <summary>Runs the test once; a second click while it runs is ignored.</summary>
    private async Task RunAsync()
    {
        // _busy is tested and set before the first await, so a click that lands while the prompt
        // is open returns here instead of starting a second test.
        if (_busy) return;
        _busy = true;
        // Clearing the last result hides its notice for as long as the test runs.
        _result = null;
        try { _result = await Test.RunAsync(); }
        catch (Exception ex) { _result = new(false, "The test could not run: " + ex.Message); }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Authorization test</h2>");
        builder.AddMarkupContent(3, "<p class=\"sc-card__copy\">Opens a real system authorization prompt and fills in the Mac account and password saved under Credentials. Nothing is changed on this Mac.</p>");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sc-btn sc-btn--primary");
        // Blazor renders again when the handler first yields and again when it ends, so the button
        // is disabled and reads "Testing…" only during the run.
        builder.AddAttribute(7, "disabled", _busy);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        builder.AddContent(9, _busy ? "Testing…" : "Run authorization test");
        builder.CloseElement();
        // Sequence numbers are fixed literals, also inside this branch, so the renderer can match
        // elements between renders.
        if (_result is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sc-notice sc-notice--" + (_result.Succeeded ? "ok" : "error"));
            builder.AddAttribute(12, "role", "status");
            builder.AddContent(13, _result.Message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

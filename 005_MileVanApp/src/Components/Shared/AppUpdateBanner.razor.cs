/*
 * Shows a status toast for update notices from the injected MileVanUpdates service. The toast has
 * an install button when a version is available and a dismiss button, and both are disabled while
 * the service reports Busy. The component subscribes to Changed when it initializes and
 * unsubscribes on dispose. Each change is moved onto the component's dispatcher before it triggers
 * a re-render.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

public class AppUpdateBanner : ComponentBase, IDisposable
{
    private bool _disposed;
    protected override void OnInitialized()
    {
        Updates.Changed+=Changed;
        // Subscribing before Start means that a Changed event raised during Start already reaches
        // this component.
        Updates.Start();
    }
    private void Changed()
    {
        // Changed may fire off the render thread, so InvokeAsync runs the re-render on the
        // component's dispatcher. The _disposed check skips the render when disposal happens
        // between the event and the dispatch. The returned task is discarded.
        _=InvokeAsync(()=>{ if(!_disposed) StateHasChanged(); });
    }
    public void Dispose()
    {
        // The flag is set before unsubscribing, so a callback that was already queued sees the
        // component as disposed and does not render.
        _disposed=true;
        Updates.Changed-=Changed;
    }
    [Inject] private MileVanUpdates Updates { get; set; } = default!;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When Message is null, the component renders nothing at all.
        if (Updates.Message is { } message)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sc-toast");
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "span");
            __builder.AddAttribute(4, "class", "sc-toast__text");
            __builder.AddContent(5, message);
            __builder.CloseElement();
            if (Updates.AvailableVersion is not null)
            {
                __builder.OpenElement(6, "button");
                __builder.AddAttribute(7, "class", "sc-btn sc-btn--sm");
                __builder.AddAttribute(8, "disabled", Updates.Busy);
                __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Updates.InstallAsync));
                __builder.AddContent(10, "Update and restart");
                __builder.CloseElement();
            }
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "class", "sc-btn sc-btn--ghost sc-btn--sm");
            __builder.AddAttribute(13, "disabled", Updates.Busy);
            __builder.AddAttribute(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Updates.Dismiss));
            __builder.AddAttribute(15, "aria-label", "Dismiss update notice");
            __builder.AddMarkupContent(16, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}

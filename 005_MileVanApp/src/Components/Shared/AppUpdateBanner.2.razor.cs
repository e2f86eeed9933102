/*
 * Shows a small status toast for update notices that come from the shared update service, and it
 * offers install and dismiss actions. On start the component subscribes to the service's change
 * event and then starts the service. Each change schedules a re-render on the renderer's context.
 * Rendering reads the service's current message, available version and busy flag directly, so the
 * component keeps no update state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

/// <summary>Non-disruptive update notice with an explicit update-and-restart action.</summary>
public class AppUpdateBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// Set in Dispose, so that a change notification already queued through InvokeAsync does not
    /// render a component that is gone.
    /// </summary>
    private bool _disposed;

    [Inject] private MileVanUpdates Updates { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Subscribing before Start means that a change raised while Start runs is not missed.
        Updates.Changed += Changed;
        Updates.Start();
    }

    /// <summary>
    /// The service may raise Changed on any thread, so InvokeAsync moves the re-render onto the
    /// component's synchronization context.
    /// </summary>
    private void Changed() => InvokeAsync(() =>
    {
        if (!_disposed)
        {
            StateHasChanged();
        }
    });

    public void Dispose()
    {
        // The flag is set first because unsubscribing does not cancel a callback that is already
        // queued.
        _disposed = true;
        Updates.Changed -= Changed;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var message = Updates.Message;
        // A null message renders nothing at all, which is how the banner hides when there is
        // nothing to report.
        if (message is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-toast");
        builder.AddAttribute(2, "role", "status");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "sc-toast__text");
        builder.AddContent(5, message);
        builder.CloseElement();

        // The install button appears only when a version is available. A message with no version,
        // such as a plain status, gets only the dismiss control.
        if (Updates.AvailableVersion is not null)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "sc-btn sc-btn--sm");
            // Both buttons use the same Busy flag, so nothing can be clicked while an install or
            // dismiss is running.
            builder.AddAttribute(8, "disabled", Updates.Busy);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Updates.InstallAsync));
            builder.AddContent(10, "Update and restart");
            builder.CloseElement();
        }

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "sc-btn sc-btn--ghost sc-btn--sm");
        builder.AddAttribute(13, "disabled", Updates.Busy);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Updates.Dismiss));
        builder.AddAttribute(15, "aria-label", "Dismiss update notice");
        builder.AddMarkupContent(16, "✕");
        builder.CloseElement();

        builder.CloseElement();
    }
}

/*
 * Renders a page listing devices found by a peer coordinator from the open workspace's service
 * provider, each with its platform, hardware, providers, ready jobs and match result. RefreshAsync
 * runs discovery on the thread pool at initialization and on each button click. It stores either
 * the candidate list or an error message in fields that BuildRenderTree reads on the next render.
 * A busy flag keeps refreshes from overlapping. Dispose cancels the lifetime token source, so
 * later refreshes return at once and a cancelled discovery ends quietly.
 */
namespace MileVan.App.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using SydeTor.Coding.Peers;

[Route("/peers")]
public class Peers : ComponentBase, IDisposable
{
    /// <summary>
    /// Its token is passed both to Task.Run and to the discovery call, so disposing the page stops
    /// pending work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced only by a successful discovery, so a failed refresh leaves the previous list on
    /// screen beside the error.
    /// </summary>
    private IReadOnlyList<PeerCandidate> _peers = [];
    private bool _busy;
    private string? _error;

    [Inject]
    private AppState State { get; set; } = default!;

    protected override Task OnInitializedAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        // Returns at once when a refresh is already running or the page has been disposed, so
        // repeated clicks start no second discovery.
        if (_busy || _lifetime.IsCancellationRequested)
        {
            return;
        }

        var ct = _lifetime.Token;
        _busy = true;
        // Clearing the previous error lets a successful retry remove the notice.
        _error = null;
        try
        {
            PeerCoordinator? coordinator = State.Workspace?.Services.GetService<PeerCoordinator>();
            // Both a missing workspace and an unregistered coordinator land here, and the page
            // then shows guidance instead of an empty list.
            if (coordinator is null)
            {
                _error = "Open a repository to inspect peers. Peer tools can be enabled in Peers:Enabled.";
                return;
            }

            // Task.Run moves discovery off the caller's context; the requirements leave nearly
            // every criterion null or false.
            _peers = await Task.Run(
                () => coordinator.DiscoverAsync(
                    new PeerRequirements(null, null, null, null, false, null, null, false, null, null, "headless", null),
                    ct),
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            // Only invalid-operation, HTTP and IO failures become the shown message; other
            // exceptions propagate, and a cancellation is swallowed only when this component's own
            // token caused it.
            _error = ex.Message;
        }
        finally
        {
            // Reset on every exit path, including the no-coordinator return, so neither the guard
            // nor the busy status stays stuck.
            _busy = false;
        }
    }

    /// <summary>
    /// Divides by 1024 three times and prints at most one decimal: 17179869184 bytes gives "16 GiB"
    /// and 1610612736 gives "1.5 GiB"; null, zero and negative values show "Unknown".
    /// </summary>
    private static string Memory(long? bytes) => bytes is > 0
        ? $"{bytes.Value / 1024d / 1024 / 1024:0.#} GiB"
        : "Unknown";

    public void Dispose()
    {
        // Cancelling before disposing stops a running discovery while the source is still valid.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site, so the diff lines up markup across renders; inside
    /// the loops the same numbers repeat for each candidate, GPU and provider.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment titleContent = title =>
        {
            title.AddContent(2, "Peers - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        };

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", titleContent);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sm-shell sc-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "sm-topbar sc-topbar");
        builder.AddMarkupContent(9, "<div><h1 class=\"sc-topbar__title\">Peers</h1>\n            <p class=\"sc-topbar__copy\">Use your other computers to work on a project together.</p></div>\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "sc-btn");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(14, "Refresh devices");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n    ");
        builder.AddMarkupContent(16, "<section class=\"sc-card\"><h2 class=\"sc-card__title\">Ask for a swarm</h2>\n        <p class=\"sc-card__copy\">For example: “Use my peers to build and test this project. Give Windows checks to a Windows peer and use a local model for the documentation.”</p>\n        <p class=\"sc-muted\">Pair devices in SwarmSpan and enable its agent and MCP bridges. Lanverel Code checks each device before assigning work. Results return to your session for review.</p></section>");

        if (_busy)
        {
            // Shown while a refresh is pending; earlier results stay rendered below it.
            builder.AddMarkupContent(17, "<p class=\"sc-muted\" role=\"status\">Checking devices and available models…</p>");
        }

        if (_error is not null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(20, "role", "alert");
            builder.AddContent(21, _error);
            builder.CloseElement();
        }

        // All three conditions are required, so the empty notice never appears beside the busy
        // status or an error.
        if (!_busy && _error is null && _peers.Count == 0)
        {
            builder.AddMarkupContent(22, "<section class=\"sc-card\"><p class=\"sc-muted\">No paired devices yet. Pair another computer in SwarmSpan, then refresh.</p></section>");
        }

        foreach (var candidate in _peers)
        {
            builder.OpenElement(23, "section");
            builder.AddAttribute(24, "class", "sc-card");
            // Keying by device ID lets the diff match each card to its device when discovery
            // returns them in a different order.
            builder.SetKey(candidate.Peer.DeviceId);

            builder.OpenElement(25, "h2");
            builder.AddAttribute(26, "class", "sc-card__title");
            builder.AddContent(27, candidate.Peer.DisplayName);
            builder.CloseElement();

            var capabilities = candidate.Capabilities;
            // Without capabilities the card shows only the name and the match line.
            if (capabilities is not null)
            {
                var hardware = capabilities.Hardware;

                builder.OpenElement(28, "p");
                builder.AddAttribute(29, "class", "sc-card__copy");
                builder.AddContent(30, capabilities.Platform);
                builder.AddMarkupContent(31, " · ");
                builder.AddContent(32, capabilities.Architecture);
                builder.AddMarkupContent(33, " · ");
                builder.AddContent(34, hardware?.CpuName ?? "CPU not reported");
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n                ");

                builder.OpenElement(36, "p");
                builder.AddContent(37, hardware?.LogicalProcessors?.ToString() ?? "Unknown");
                builder.AddMarkupContent(38, " logical processors · ");
                builder.AddContent(39, Memory(hardware?.TotalMemoryBytes));
                builder.AddContent(40, " RAM");
                builder.CloseElement();

                var gpus = hardware?.Gpus;
                // A null GPU list and an empty one both fall to the not-reported notice.
                if (gpus is { Count: > 0 })
                {
                    foreach (var gpu in gpus)
                    {
                        builder.OpenElement(41, "p");
                        builder.AddContent(42, gpu.Name);
                        builder.AddMarkupContent(43, " · ");
                        // Unified-memory GPUs skip the size; otherwise the dedicated amount is
                        // formatted through Memory.
                        builder.AddContent(44, gpu.UnifiedMemory
                            ? "uses system memory"
                            : Memory(gpu.DedicatedMemoryBytes) + " dedicated GPU memory");
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(45, "<p class=\"sc-muted\">GPU not reported. Update SwarmSpan on this device to share hardware details.</p>");
                }

                foreach (var provider in capabilities.Providers)
                {
                    builder.OpenElement(46, "p");
                    builder.OpenElement(47, "strong");
                    builder.AddContent(48, provider.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(49, " · ");
                    // An unavailable provider shows its status text instead of Ready.
                    builder.AddContent(50, provider.Available ? "Ready" : provider.Status);
                    builder.AddContent(51, " ");
                    builder.AddContent(52, provider.LocalInference ? "· local inference" : "");
                    builder.AddMarkupContent(53, "<br>\n                        ");
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "sc-muted");
                    builder.AddContent(56, string.Join(", ", provider.Models));
                    builder.AddMarkupContent(57, " · ");
                    builder.AddContent(58, string.Join(", ", provider.ExecutionModes));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The paragraph is emitted only when at least one job is available, and it lists
                // just those job IDs.
                if (capabilities.Jobs.Any(job => job.Available))
                {
                    builder.OpenElement(59, "p");
                    builder.AddAttribute(60, "class", "sc-muted");
                    builder.AddContent(61, "Ready jobs: ");
                    builder.AddContent(62, string.Join(", ", capabilities.Jobs.Where(job => job.Available).Select(job => job.JobId)));
                    builder.CloseElement();
                }
            }

            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "sc-muted");
            // The reason text appears only for candidates that do not match.
            builder.AddContent(65, candidate.Matches ? "Ready for delegation" : candidate.Reason);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

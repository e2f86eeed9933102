/*
 * Loads peer candidates from a PeerCoordinator resolved from the open workspace's services,
 * keeping the results in _peers or a readable message in _error. RefreshAsync runs once on
 * initialization. The discovery call is pushed onto the thread pool with a token that Dispose
 * cancels.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Peers;
using SydeTor.Abstractions.Compute;

namespace MileVan.App.Components.Pages;

/// <summary>Shows paired peers and their eligibility.</summary>
public partial class Peers : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelling this on dispose stops an in-flight discovery, and that cancellation is swallowed
    /// rather than reported as an error.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _busy;
    private string? _error;
    private IReadOnlyList<PeerCandidate> _peers = [];

    [Inject] private AppState State { get; set; } = default!;
    protected override Task OnInitializedAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        // Overlapping refreshes are dropped, not queued.
        if (_busy) return;
        _busy = true;
        _error = null;
        try
        {
            var coordinator = State.Workspace?.Services.GetService<PeerCoordinator>();
            // The early return still passes through finally, so _busy is cleared.
            if (coordinator is null) { _error = "Open a repository to inspect peers. Peer tools can be enabled in Peers:Enabled."; return; }
            _peers = await Task.Run(() => coordinator.DiscoverAsync(new PeerRequirements(
                null, null, null, null, false, null, null, false, null, null, "headless", null), _lifetime.Token), _lifetime.Token);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or IOException) { _error = exception.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// For example, 3221225472 bytes becomes "3 GiB", while null or zero gives "Unknown".
    /// </summary>
    private static string Memory(long? bytes) => bytes is > 0 ? $"{bytes.Value / 1073741824.0:0.#} GiB" : "Unknown";
    public void Dispose() { _lifetime.Cancel(); _lifetime.Dispose(); }
}

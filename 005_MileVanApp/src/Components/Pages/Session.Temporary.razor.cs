/*
 * Part of the Session page that switches the session's temporary flag, then re-reads it, and maps
 * acceptance status to a display label.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Routing;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    // Applies the "Temporary" toggle to the stored session and reloads it.
    private async Task ToggleTemporaryAsync(ChangeEventArgs e)
    {
        // A bool true or any casing of the text "true" counts as on, so null or other strings turn
        // it off.
        var temporary = e.Value is bool b && b
            || string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

        try
        {
            // Task.Run runs the update on the thread pool.
            await Task.Run(() => App.Sessions.SetTemporaryAsync(SessionId, temporary));
            var refreshed = await App.Sessions.GetAsync(SessionId);
            // A null re-read keeps the previously loaded session.
            _session = refreshed ?? _session;
        }
        catch (Exception ex)
        {
            // Errors are only logged, leaving the session unchanged.
            DesktopHost.LogToFile("Could not change the temporary flag: " + ex.Message);
        }
    }

    /// <summary>
    /// Any status besides Passed or Failed shows as unverified.
    /// </summary>
    private static string AcceptanceLabel(CodingAcceptanceStatus status) => status switch
    {
        CodingAcceptanceStatus.Passed => "· Acceptance checks passed",
        CodingAcceptanceStatus.Failed => "· Acceptance checks failed",
        _ => "· Completion unverified"
    };
}

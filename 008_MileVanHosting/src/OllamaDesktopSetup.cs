/*
 * Makes sure an Ollama server answers an inventory request, launching the desktop app when it does
 * not. The endpoint is probed first, and a reply is returned at once. A local launch is tried only
 * for a loopback origin on port 11434. On macOS the app bundle is opened through /usr/bin/open, on
 * Windows the per-user executable is run directly, and any other system gets an exception. After
 * launching, the server is polled once per second for up to 20 attempts.
 */
using System.Diagnostics;
using SydeTor.Abstractions.Processes;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

/// <summary>Starts only the known, confined desktop runtime on this operating system.</summary>
public static class OllamaDesktopSetup
{
    /// <summary>Validates and checks a daemon before any platform start attempt.</summary>
    public static async Task<OllamaInventory> StartAsync(OllamaSetupClient client,
                                                         string endpoint,
                                                         CancellationToken ct = default)
    {
        // Validation runs before any network call, so a malformed endpoint throws here, and origin
        // supplies the loopback and port checks below.
        var origin = new Uri(OllamaSetupClient.ValidateEndpoint(endpoint));
        // Only an HTTP failure counts as "not running yet" and falls through to a launch attempt;
        // other exceptions, including cancellation, propagate.
        try { return await client.InventoryAsync(endpoint, ct).ConfigureAwait(false); }
        catch (HttpRequestException) { }
        // A remote host or a different port cannot be started from this machine, so the user is
        // asked to start it themselves.
        if (!origin.IsLoopback || origin.Port != 11434) throw new InvalidOperationException(
            "Start Ollama on the configured server, then check the connection again.");

        ProcessStartInfo start;
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var candidates = new[]
            {
                "/Applications/Ollama.app",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                             "Applications/Ollama.app"),
            };
            // The system-wide folder is listed first, so it wins when both locations exist.
            var app = candidates.FirstOrDefault(Directory.Exists);
            if (app is null) throw new InvalidOperationException(
                "Install Ollama using Get Ollama, move it to Applications, then choose Start Ollama here.");
            // With shell execution off, the bundle path is passed as one literal argument rather
            // than parsed as a command line.
            start = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            start.ArgumentList.Add(app); // A fixed absolute path, never a shell or daemon URI.
        }
        else if (OperatingSystem.IsWindows())
        {
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Programs", "Ollama", "ollama app.exe");
            if (!File.Exists(exe)) throw new InvalidOperationException(
                "Install Ollama using Get Ollama and complete its installer, then choose Start Ollama here.");
            start = new ProcessStartInfo(exe) { UseShellExecute = false };
        }
        else throw new InvalidOperationException(
            "Install and start Ollama from ollama.com/download, then check the connection again.");

        // Only the process handle is scoped to this method; it is disposed when the method
        // returns.
        using var process = ChildProcessLauncher.Start(start);
        // Each probe waits one second first, so the app gets up to about 20 seconds plus request
        // time; cancelling ct ends the wait with an exception.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            try { return await client.InventoryAsync(endpoint, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { }
        }
        // Reached only after all 20 probes failed with HTTP errors.
        throw new InvalidOperationException(
            "Ollama was opened but its server is not responding yet. Complete any Ollama setup window, then check again.");
    }
}

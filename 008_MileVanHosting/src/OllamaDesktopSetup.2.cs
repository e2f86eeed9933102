/*
 * Makes sure a local Ollama server is answering, and launches the installed desktop app when it is
 * not. The endpoint is checked first. If it answers, its inventory is returned at once. For a
 * loopback endpoint on port 11434 that does not answer, the app is found in its usual install
 * location for macOS or Windows and started. The endpoint is then polled until it answers or the
 * attempts run out. Every failure a user can act on is raised as InvalidOperationException with a
 * step to take next.
 */
using SydeTor.Abstractions.Processes;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using System.Diagnostics;
using System.Net.Http;

namespace MileVan.Hosting;

public static class OllamaDesktopSetup
{
    /// <summary>Explicitly start an already-installed local Ollama client, then reread its official local API.</summary>
    public static async Task<OllamaInventory> StartAsync(OllamaSetupClient client, string endpoint, CancellationToken ct = default)
    {
        var uri = new Uri(OllamaSetupClient.ValidateEndpoint(endpoint));
        // An HTTP failure falls through to launching only for a loopback address on port 11434.
        // Any other server has to be started by the user.
        try { return await client.InventoryAsync(endpoint, ct).ConfigureAwait(false); }
        catch (HttpRequestException) when (uri.IsLoopback && uri.Port == 11434) { }
        catch (HttpRequestException) { throw new InvalidOperationException("Start Ollama on the configured server, then check the connection again."); }
        ProcessStartInfo start;
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            // The system Applications folder is checked before the one in the user's home.
            var app = new[] { "/Applications/Ollama.app", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications/Ollama.app") }
                .FirstOrDefault(Directory.Exists) ?? throw new InvalidOperationException("Install Ollama using Get Ollama, move it to Applications, then choose Start Ollama here.");
            // The bundle is opened through open, not by running a file inside it.
            start = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            start.ArgumentList.Add(app);
        }
        else if (OperatingSystem.IsWindows())
        {
            var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama app.exe");
            if (!File.Exists(app)) throw new InvalidOperationException("Install Ollama using Get Ollama and complete its installer, then choose Start Ollama here.");
            start = new ProcessStartInfo(app) { UseShellExecute = false };
        }
        else throw new InvalidOperationException("Install and start Ollama from ollama.com/download, then check the connection again.");
        using var process = ChildProcessLauncher.Start(start);
        // Up to 20 tries, one second apart, so about 20 seconds plus request time before giving
        // up. A cancelled token stops the wait through Task.Delay.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            try { return await client.InventoryAsync(endpoint, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { }
        }
        throw new InvalidOperationException("Ollama was opened but its server is not responding yet. Complete any Ollama setup window, then check again.");
    }
}

using System.Diagnostics;
using MileVan.Hosting.Secrets;
using SydeTor.RemoteControl.Agent;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>
/// Runs the system prompt in a child of this app (<c>--native-authorization-test</c>, see
/// <see cref="MacAuthorizationProbeCommand"/>), so that a prompt that waits blocks no window of the app.
/// </summary>
public sealed class MacAuthorizationTestHost : IDesktopAuthorizationTestHost
{
    /// <inheritdoc/>
    public async Task<bool> AuthorizeAsync(string account, string password, CancellationToken ct = default)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("This app's program path is unknown."))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
        };
        // A program run through the dotnet host names its assembly first.
        if (Path.GetFileNameWithoutExtension(start.FileName) == "dotnet" && Environment.GetCommandLineArgs() is [var assembly, ..])
            start.ArgumentList.Add(assembly);
        start.ArgumentList.Add("--native-authorization-test");
        start.ArgumentList.Add(MacAuthorizationProbeCommand.PromptMode);
        using var child = Process.Start(start) ?? throw new InvalidOperationException("The authorization prompt did not start.");
        try
        {
            await child.StandardInput.WriteLineAsync(account.AsMemory(), ct).ConfigureAwait(false);
            await child.StandardInput.WriteLineAsync(password.AsMemory(), ct).ConfigureAwait(false);
            child.StandardInput.Close();
            await child.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            child.Kill();
            throw;
        }
        return child.ExitCode == 0;
    }
}

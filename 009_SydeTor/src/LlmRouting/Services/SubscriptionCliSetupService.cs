using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.LlmRouting.Services;

/// <summary>Where a subscription CLI's setup stands.</summary>
public enum SubscriptionCliStage
{
    /// <summary>Not found.</summary>
    NotInstalled,
    /// <summary>A check is running.</summary>
    Checking,
    /// <summary>Found; its sign-in was not checked.</summary>
    Installed,
    /// <summary>Found, but not signed in.</summary>
    NeedsLogin,
    /// <summary>Found and signed in.</summary>
    Ready,
    /// <summary>Found; whether it is signed in can't be told from outside it.</summary>
    AuthUnknown,
    /// <summary>Found, but it does not run on this machine.</summary>
    WrongPlatform,
    /// <summary>Only a desktop app's bundled copy was found.</summary>
    DesktopOnly,
    /// <summary>An install was tried and failed.</summary>
    InstallFailed,
}

/// <summary>A subscription CLI's setup: its stage, where it is, its version, and what went wrong.</summary>
public sealed record SubscriptionCliStatus(string ProviderName, SubscriptionCliStage Stage, string? ExecutablePath = null, string? Version = null, string? Message = null);

/// <summary>How subscription CLIs are installed and run.</summary>
public sealed class SubscriptionCliProviderOptions
{
    /// <summary>The npm that installs them.</summary>
    public string NpmExecutable { get; set; } = "npm";

    /// <summary>How long a version check may take.</summary>
    public int ProbeTimeoutSeconds { get; set; } = 15;

    /// <summary>How long one headless call may take.</summary>
    public int CallTimeoutSeconds { get; set; } = 900;
}

/// <summary>Checks, installs (npm -g) and signs in the subscription CLIs.</summary>
public sealed class SubscriptionCliSetupService(ILogger<SubscriptionCliSetupService> logger, IOptions<SubscriptionCliProviderOptions> options)
{
    /// <summary>Where <paramref name="provider"/>'s CLI stands now.</summary>
    public async Task<SubscriptionCliStatus> GetStatusAsync(string provider, CancellationToken ct = default)
    {
        var tool = SubscriptionCliDiscovery.Tool(provider);
        var candidates = SubscriptionCliDiscovery.ResolveExecutableCandidates(tool.ProviderName).ToList();
        var executable = candidates.FirstOrDefault(path => !SubscriptionCliDiscovery.IsProtectedDesktopPackageCli(path));
        if (executable is null)
            return new(tool.ProviderName, candidates.Count > 0 ? SubscriptionCliStage.DesktopOnly : SubscriptionCliStage.NotInstalled);

        string version;
        try
        {
            var (exit, output, error) = await RunAsync(executable, ["--version"], null, TimeSpan.FromSeconds(options.Value.ProbeTimeoutSeconds), ct).ConfigureAwait(false);
            if (exit != 0)
                return new(tool.ProviderName, SubscriptionCliStage.WrongPlatform, executable, null, Last(error + output));
            version = output.Trim().Split('\n')[0];
        }
        catch (Win32Exception ex)
        {
            return new(tool.ProviderName, SubscriptionCliStage.WrongPlatform, executable, null, ex.Message);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var signedIn = tool.CredentialVariables.Any(v => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(v)))
                       || tool.CredentialFiles.Any(f => File.Exists(Path.Combine(home, f)));
        var stage = signedIn ? SubscriptionCliStage.Ready
            : OperatingSystem.IsMacOS() ? SubscriptionCliStage.AuthUnknown
            : SubscriptionCliStage.NeedsLogin;
        return new(tool.ProviderName, stage, executable, version);
    }

    /// <summary>Installs <paramref name="provider"/>'s CLI with npm -g, reporting npm's output lines, then checks it again.</summary>
    public async Task<SubscriptionCliStatus> InstallAsync(string provider, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var tool = SubscriptionCliDiscovery.Tool(provider);
        progress?.Report($"npm install -g {tool.NpmPackage}");
        try
        {
            var (exit, output, error) = await RunAsync(options.Value.NpmExecutable, ["install", "-g", tool.NpmPackage], progress, Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
            if (exit != 0)
            {
                logger.LogWarning("npm could not install {Package} (exit {Exit}).", tool.NpmPackage, exit);
                return new(tool.ProviderName, SubscriptionCliStage.InstallFailed, null, null, Last(output + error));
            }
        }
        catch (Win32Exception ex)
        {
            return new(tool.ProviderName, SubscriptionCliStage.InstallFailed, null, null, "npm could not be started: " + ex.Message);
        }

        return await GetStatusAsync(tool.ProviderName, ct).ConfigureAwait(false);
    }

    /// <summary>Starts the CLI's own sign-in on this terminal; false when the CLI is not found.</summary>
    public Task<bool> StartLoginAsync(string provider, CancellationToken ct = default)
    {
        var tool = SubscriptionCliDiscovery.Tool(provider);
        if (SubscriptionCliDiscovery.ResolveExecutable(tool.ProviderName) is not { } executable)
            return Task.FromResult(false);
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in tool.LoginArguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        return Task.FromResult(process is not null);
    }

    private static string Last(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    /// <summary>Runs a program to its end (or the timeout), returning its exit code, its output and its error text.</summary>
    internal static async Task<(int Exit, string Output, string Error)> RunAsync(
        string executable, IEnumerable<string> arguments, IProgress<string>? progress, TimeSpan timeout, CancellationToken ct, string? input = null)
    {
        var start = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new Win32Exception($"{executable} did not start.");
        var output = new System.Text.StringBuilder();
        var error = new System.Text.StringBuilder();
        DataReceivedEventHandler Collect(System.Text.StringBuilder into) => (_, e) =>
        {
            if (e.Data is null) return;
            lock (into) into.AppendLine(e.Data);
            progress?.Report(e.Data);
        };
        process.OutputDataReceived += Collect(output);
        process.ErrorDataReceived += Collect(error);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
            process.StandardInput.Close();
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout != Timeout.InfiniteTimeSpan) limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException($"{Path.GetFileName(executable)} did not finish in time.");
        }

        process.WaitForExit();
        lock (output) lock (error) return (process.ExitCode, output.ToString(), error.ToString());
    }
}

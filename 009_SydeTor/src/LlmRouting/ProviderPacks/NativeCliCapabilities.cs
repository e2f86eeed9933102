using System.Collections.Concurrent;
using System.ComponentModel;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>What an installed CLI supports, read from its own help text.</summary>
public static class NativeCliCapabilities
{
    private static readonly ConcurrentDictionary<string, string> HelpTexts = new(StringComparer.Ordinal);

    /// <summary>Whether the help that <paramref name="helpArguments"/> prints names <paramref name="flag"/>; a CLI that does not run supports nothing.</summary>
    public static bool Supports(string executable, string flag, params string[] helpArguments)
    {
        var key = executable + "\0" + string.Join('\0', helpArguments);
        var help = HelpTexts.GetOrAdd(key, _ => Run(executable, helpArguments) ?? "");
        return help.Contains(flag, StringComparison.Ordinal);
    }

    /// <summary>The first of <paramref name="candidates"/> that runs (its --version exits 0), or null.</summary>
    public static string? ResolveExecutable(IEnumerable<string> candidates) =>
        candidates.FirstOrDefault(path => Run(path, ["--version"]) is not null);

    /// <summary>The output of a short run, or null when it could not run or failed.</summary>
    private static string? Run(string executable, string[] arguments)
    {
        try
        {
            var (exit, output, error) = SubscriptionCliSetupService.RunAsync(executable, arguments, null, TimeSpan.FromSeconds(15), CancellationToken.None)
                .GetAwaiter().GetResult();
            return exit == 0 ? output + error : null;
        }
        catch (Exception ex) when (ex is Win32Exception or TimeoutException or IOException)
        {
            return null;
        }
    }
}

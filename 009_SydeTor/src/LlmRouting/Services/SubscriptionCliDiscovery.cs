namespace SydeTor.LlmRouting.Services;

/// <summary>What each subscription CLI is called, where npm installs it from, and how it signs in.</summary>
public sealed record SubscriptionCliTool(string ProviderName, string Executable, string NpmPackage, string[] LoginArguments, string[] CredentialFiles, string[] CredentialVariables);

/// <summary>Finds the subscription CLIs (Claude Code, Codex, Gemini CLI, Grok) on this machine.</summary>
public static class SubscriptionCliDiscovery
{
    /// <summary>The known CLIs.</summary>
    public static IReadOnlyList<SubscriptionCliTool> Tools { get; } =
    [
        new("ClaudeCode", "claude", "@anthropic-ai/claude-code", ["/login"], [".claude/.credentials.json"], ["ANTHROPIC_API_KEY"]),
        new("CodexCli", "codex", "@openai/codex", ["login"], [".codex/auth.json"], ["OPENAI_API_KEY"]),
        new("GeminiCli", "gemini", "@google/gemini-cli", [], [".gemini/oauth_creds.json"], ["GEMINI_API_KEY"]),
        new("GrokCli", "grok", "@vibe-kit/grok-cli", [], [".grok/user-settings.json"], ["GROK_API_KEY"]),
    ];

    /// <summary>The CLI of <paramref name="provider"/> (any case); an unknown name throws <see cref="ArgumentException"/>.</summary>
    public static SubscriptionCliTool Tool(string provider) =>
        Tools.FirstOrDefault(t => t.ProviderName.Equals(provider, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"'{provider}' is not a subscription CLI.", nameof(provider));

    /// <summary>Every file on the PATH (and in npm's usual global folders) that is the CLI of <paramref name="provider"/>.</summary>
    public static IEnumerable<string> ResolveExecutableCandidates(string provider)
    {
        var tool = Tool(provider);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat([Path.Combine(home, ".npm-global", "bin"), Path.Combine(home, ".local", "bin"), "/usr/local/bin", "/opt/homebrew/bin"]);
        string[] names = OperatingSystem.IsWindows() ? [tool.Executable + ".cmd", tool.Executable + ".exe"] : [tool.Executable];
        return folders
            .SelectMany(folder => names.Select(name => Path.Combine(folder, name)))
            .Where(File.Exists)
            .Distinct(StringComparer.Ordinal);
    }

    /// <summary>Whether <paramref name="path"/> is a CLI shipped inside a desktop app bundle, which must not be driven from here.</summary>
    public static bool IsProtectedDesktopPackageCli(string path) =>
        path.Contains(".app/Contents/", StringComparison.Ordinal);

    /// <summary>The first usable CLI of <paramref name="provider"/>, or null.</summary>
    public static string? ResolveExecutable(string provider) =>
        ResolveExecutableCandidates(provider).FirstOrDefault(path => !IsProtectedDesktopPackageCli(path));
}

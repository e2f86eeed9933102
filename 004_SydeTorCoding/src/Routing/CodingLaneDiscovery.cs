using SydeTor.LlmRouting.Services;

namespace SydeTor.Coding.Routing;

/// <summary>
/// Finds the subscription coding CLIs installed on this computer and makes their lanes: a native
/// lane that hands the turn to the CLI's own agent loop, and a tool-loop lane that uses the CLI's
/// model through the harness's tools.
/// </summary>
public static class CodingLaneDiscovery
{
    /// <summary>The known subscription CLIs, in the order their lanes are seeded.</summary>
    public static IReadOnlyList<SubscriptionCliLaneDescriptor> SubscriptionCliLanes { get; } =
    [
        new("ClaudeCode", "ClaudeCodeNative", "claude", "claude-tools", "Claude Code", "claude /login", "sonnet", "Claude"),
        new("CodexCli", "CodexNative", "codex", "codex-tools", "Codex", "codex login", "gpt-5-codex", "OpenAI"),
        new("GeminiCli", "GeminiCliNative", "gemini-cli", "gemini-tools", "Gemini CLI", "gemini", "gemini-2.5-pro", "Gemini"),
        new("GrokCli", "GrokBuildNative", "grok-build", "grok-tools", "Grok Build", "grok", "grok-code-fast-1", "Grok"),
    ];

    /// <summary>Provider ids of the CLIs' tool-loop providers (ClaudeCode, CodexCli, GeminiCli, GrokCli).</summary>
    public static IReadOnlyList<string> NativeCliProviders { get; } = [.. SubscriptionCliLanes.Select(cli => cli.ProviderName)];

    /// <summary>
    /// Finds a CLI by its lane name, tool lane name, provider id or native provider id, ignoring
    /// case ("claude", "codex-tools", "GeminiCli", "GrokBuildNative").
    /// </summary>
    public static bool TryResolveSubscriptionCli(string? name, out SubscriptionCliLaneDescriptor descriptor)
    {
        var key = name?.Trim() ?? "";
        descriptor = SubscriptionCliLanes.FirstOrDefault(cli =>
            new[] { cli.NativeLaneName, cli.ToolLaneName, cli.ProviderName, cli.NativeProvider }
                .Contains(key, StringComparer.OrdinalIgnoreCase))!;
        return descriptor is not null;
    }

    /// <summary>The model a CLI's lane uses when none is configured; null for an unknown provider.</summary>
    public static string? SubscriptionModel(string provider)
        => TryResolveSubscriptionCli(provider, out var cli) ? cli.DefaultModel : null;

    /// <summary>Whether a usable CLI of <paramref name="provider"/> is on this computer.</summary>
    public static bool IsCliInstalled(string provider)
        => TryResolveSubscriptionCli(provider, out var cli) && SubscriptionCliDiscovery.ResolveExecutable(cli.ProviderName) is not null;

    /// <summary>One native lane per installed CLI, tried before the API lanes (priorities 0 up).</summary>
    public static IReadOnlyList<CodingLane> NativeLanes(Func<string, bool> cliInstalled)
        => [.. SubscriptionCliLanes.Where(cli => cliInstalled(cli.ProviderName)).Select((cli, index) =>
            new CodingLane(cli.NativeLaneName, cli.NativeProvider, cli.DefaultModel)
            {
                Description = cli.DisplayName + " (your subscription, its own agent)",
                SelectionGroup = cli.SelectionGroup,
                Priority = index,
                ModelLocation = CodingModelLocation.ExternalService,
            })];

    /// <summary>
    /// One tool-loop lane per installed CLI, tried after every API lane (priorities 90 up): the
    /// CLI's model answers while the harness runs the tools.
    /// </summary>
    public static IReadOnlyList<CodingLane> ToolLoopFallbackLanes(Func<string, bool> cliInstalled)
        => [.. SubscriptionCliLanes.Where(cli => cliInstalled(cli.ProviderName)).Select((cli, index) =>
            new CodingLane(cli.ToolLaneName, cli.ProviderName, cli.DefaultModel)
            {
                Description = cli.DisplayName + " (your subscription, MileVan's tools)",
                SelectionGroup = cli.SelectionGroup,
                Priority = 90 + index,
                ModelLocation = CodingModelLocation.ExternalService,
            })];

    /// <summary>
    /// Seeded lanes follow what is installed now: lanes of CLIs installed since seeding are added,
    /// lanes of CLIs no longer installed are dropped. Configured lanes are returned as they are.
    /// </summary>
    public static IReadOnlyList<CodingLane> MergeInstalledCliLanes(IReadOnlyList<CodingLane> lanes, bool autoSeeded)
    {
        if (!autoSeeded) return lanes;
        var installed = SubscriptionCliLanes.Where(cli => IsCliInstalled(cli.ProviderName)).ToArray();
        bool IsCliLane(CodingLane lane) => SubscriptionCliLanes.Any(cli =>
            lane.Provider.Equals(cli.ProviderName, StringComparison.OrdinalIgnoreCase)
            || lane.Provider.Equals(cli.NativeProvider, StringComparison.OrdinalIgnoreCase));
        bool Installed(string provider) => installed.Any(cli =>
            provider.Equals(cli.ProviderName, StringComparison.OrdinalIgnoreCase));
        var merged = lanes.Where(lane => !IsCliLane(lane)
            || installed.Any(cli => lane.Provider.Equals(cli.ProviderName, StringComparison.OrdinalIgnoreCase)
                || lane.Provider.Equals(cli.NativeProvider, StringComparison.OrdinalIgnoreCase))).ToList();
        foreach (var lane in NativeLanes(Installed).Concat(ToolLoopFallbackLanes(Installed)))
            if (!merged.Any(existing => existing.Name.Equals(lane.Name, StringComparison.OrdinalIgnoreCase)))
                merged.Add(lane);
        return merged;
    }
}

namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>What a subscription CLI takes: the reasoning efforts its models accept after "@".</summary>
public sealed record SubscriptionCliPack(IReadOnlyList<string> ReasoningEfforts);

/// <summary>What is known of one provider.</summary>
public sealed record ProviderPack(string Provider, SubscriptionCliPack SubscriptionCli);

/// <summary>The packs of the providers that have one.</summary>
public static class ProviderPackCatalog
{
    private static readonly ProviderPack[] Packs =
    [
        new("CodexCli", new(["minimal", "low", "medium", "high"])),
        new("ClaudeCode", new([])),
        new("GeminiCli", new([])),
        new("GrokCli", new([])),
    ];

    /// <summary>The pack of <paramref name="provider"/> (any case); a provider without one throws <see cref="KeyNotFoundException"/>.</summary>
    public static ProviderPack GetRequired(string provider) =>
        Packs.FirstOrDefault(p => p.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"No provider pack for '{provider}'.");
}

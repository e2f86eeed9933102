using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Providers;

/// <summary>What a provider route is known to take when its model catalog does not say.</summary>
public static class ModelRouteCapabilities
{
    /// <summary>Subscription CLIs whose provider pack lists the efforts they take.</summary>
    private static readonly string[] PackProviders = ["CodexCli", "ClaudeCode", "GeminiCli", "GrokCli"];

    /// <summary>Providers that pass an effort on as the OpenAI <c>reasoning_effort</c>, and the model families that take it.</summary>
    private static readonly Dictionary<string, string[]> ReasoningFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OpenAI"] = ["o1", "o3", "o4", "gpt-5"],
        ["OpenRouter"] = ["o1", "o3", "o4", "gpt-5"],
    };

    private static readonly string[] OpenAiEfforts = ["low", "medium", "high"];

    /// <summary>
    /// The reasoning efforts <paramref name="model"/> of <paramref name="provider"/> takes after "@": a subscription
    /// CLI's pack list, the OpenAI levels for its reasoning families, else none.
    /// </summary>
    public static IReadOnlyList<string> ReasoningEfforts(string provider, string model)
    {
        if (PackProviders.Contains(provider, StringComparer.OrdinalIgnoreCase))
            return ProviderPackCatalog.GetRequired(provider).SubscriptionCli.ReasoningEfforts;
        if (!ReasoningFamilies.TryGetValue(provider, out var families) || string.IsNullOrWhiteSpace(model))
            return [];
        // A "vendor/" prefix (OpenRouter's "openai/o3") is not part of the family name.
        var id = model.Contains('/') ? model[(model.LastIndexOf('/') + 1)..] : model;
        return families.Any(f => id.StartsWith(f, StringComparison.OrdinalIgnoreCase)) ? OpenAiEfforts : [];
    }
}

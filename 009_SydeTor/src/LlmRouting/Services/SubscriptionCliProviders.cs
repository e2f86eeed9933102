namespace SydeTor.LlmRouting.Services;

/// <summary>The providers that are subscription CLIs rather than APIs.</summary>
public static class SubscriptionCliProviders
{
    /// <summary>Their provider names.</summary>
    public static IReadOnlyList<string> Names { get; } = ["ClaudeCode", "CodexCli", "GeminiCli", "GrokCli"];

    /// <summary>Whether <paramref name="provider"/> is one of them (any case).</summary>
    public static bool IsSubscriptionCliProvider(string provider) =>
        Names.Contains(provider, StringComparer.OrdinalIgnoreCase);
}

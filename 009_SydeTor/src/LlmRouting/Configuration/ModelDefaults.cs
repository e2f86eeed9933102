namespace SydeTor.LlmRouting.Configuration;

/// <summary>The model each hosted provider uses when neither settings nor the call name one.</summary>
public static class ModelDefaults
{
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OpenAI"] = "gpt-5",
        ["Claude"] = "claude-sonnet-4-5",
        ["Gemini"] = "gemini-2.5-pro",
        ["DeepSeek"] = "deepseek-chat",
        ["OpenRouter"] = "openrouter/auto",
        ["Grok"] = "grok-4",
        ["HuggingFace"] = "openai/gpt-oss-120b",
        ["Venice"] = "venice-uncensored",
    };

    /// <summary>The default model of <paramref name="provider"/>, or null for a provider without one (local servers).</summary>
    public static string? ForProvider(string provider) => Defaults.GetValueOrDefault(provider);
}

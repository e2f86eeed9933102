namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The model families known to take images, by provider, matched on the model id's start
/// (after any "vendor/" prefix) or on a family name inside it.</summary>
public static class VisionModelFamilies
{
    private static readonly Dictionary<string, string[]> Families = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OpenAI"] = ["gpt-4o", "gpt-4.1", "gpt-5", "o1", "o3", "o4"],
        ["Claude"] = ["claude-3", "claude-sonnet-4", "claude-opus-4", "claude-haiku-4"],
        ["Gemini"] = ["gemini-1.5", "gemini-2", "gemini-3"],
        ["Grok"] = ["grok-2-vision", "grok-4"],
        ["OpenRouter"] = ["gpt-4o", "gpt-4.1", "gpt-5", "claude-3", "claude-sonnet-4", "claude-opus-4", "gemini-", "llama-3.2-11b-vision", "qwen2.5-vl"],
        ["Venice"] = ["mistral-31-24b", "qwen-2.5-vl"],
        ["HuggingFace"] = ["llama-3.2-11b-vision", "qwen2.5-vl", "gemma-3"],
        ["Ollama"] = ["llava", "llama3.2-vision", "qwen2.5vl", "gemma3", "minicpm-v", "moondream", "bakllava", "mistral-small3.1"],
        ["LMStudio"] = ["llava", "qwen2.5-vl", "gemma-3", "pixtral"],
    };

    /// <summary>Whether <paramref name="model"/> of <paramref name="provider"/> belongs to a family known to take images.</summary>
    public static bool SupportsVision(string provider, string model)
    {
        if (!Families.TryGetValue(provider, out var families) || string.IsNullOrWhiteSpace(model))
            return false;
        var id = model.Contains('/') ? model[(model.LastIndexOf('/') + 1)..] : model;
        return families.Any(f => id.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                                 || id.Contains("vision", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The family prefixes of <paramref name="provider"/> known to take images.</summary>
    public static IEnumerable<string> GetVisionCapableModels(string provider) =>
        Families.TryGetValue(provider, out var families) ? families : [];

    /// <summary>The providers that have a family known to take images.</summary>
    public static IEnumerable<string> GetVisionCapableProviders() => Families.Keys;
}

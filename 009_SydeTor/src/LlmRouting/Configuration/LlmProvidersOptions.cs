namespace SydeTor.LlmRouting.Configuration;

/// <summary>The LlmProviders configuration section: each hosted provider's settings.</summary>
public sealed class LlmProvidersOptions
{
    /// <summary>LlmProviders:OpenAI.</summary>
    public OpenAIProviderOptions OpenAI { get; set; } = new();

    /// <summary>LlmProviders:Claude.</summary>
    public ClaudeProviderOptions Claude { get; set; } = new();

    /// <summary>LlmProviders:Gemini.</summary>
    public GeminiProviderOptions Gemini { get; set; } = new();

    /// <summary>LlmProviders:DeepSeek.</summary>
    public DeepSeekProviderOptions DeepSeek { get; set; } = new();

    /// <summary>LlmProviders:OpenRouter.</summary>
    public OpenRouterProviderOptions OpenRouter { get; set; } = new();

    /// <summary>LlmProviders:Grok.</summary>
    public GrokProviderOptions Grok { get; set; } = new();

    /// <summary>LlmProviders:HuggingFace.</summary>
    public HuggingFaceProviderOptions HuggingFace { get; set; } = new();

    /// <summary>LlmProviders:Venice.</summary>
    public VeniceProviderOptions Venice { get; set; } = new();

    /// <summary>LlmProviders:Ollama.</summary>
    public OllamaProviderOptions Ollama { get; set; } = new();

    /// <summary>LlmProviders:LMStudio.</summary>
    public LMStudioProviderOptions LMStudio { get; set; } = new();
}

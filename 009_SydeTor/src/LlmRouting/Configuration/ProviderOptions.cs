namespace SydeTor.LlmRouting.Configuration;

/// <summary>Settings shared by every hosted provider: its address, default model and call timeout.</summary>
public abstract class LlmProviderOptionsBase
{
    /// <summary>The API's base address.</summary>
    public string Endpoint { get; set; }

    /// <summary>The model used when a call names none; a hosted provider starts with its <see cref="ModelDefaults"/> model.</summary>
    public string? DefaultModel { get; set; }

    /// <summary>How long one call may take.</summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>Sets the provider's own address.</summary>
    protected LlmProviderOptionsBase(string endpoint, string? provider = null)
    {
        Endpoint = endpoint;
        DefaultModel = provider is null ? null : ModelDefaults.ForProvider(provider);
    }
}

/// <summary>OpenAI (LlmProviders:OpenAI).</summary>
public sealed class OpenAIProviderOptions() : LlmProviderOptionsBase("https://api.openai.com/v1", "OpenAI");

/// <summary>Anthropic Claude (LlmProviders:Claude).</summary>
public sealed class ClaudeProviderOptions() : LlmProviderOptionsBase("https://api.anthropic.com/v1", "Claude")
{
    /// <summary>The Messages API version header.</summary>
    public string ApiVersion { get; set; } = "2023-06-01";
}

/// <summary>Google Gemini (LlmProviders:Gemini).</summary>
public sealed class GeminiProviderOptions() : LlmProviderOptionsBase("https://generativelanguage.googleapis.com/v1beta", "Gemini");

/// <summary>DeepSeek (LlmProviders:DeepSeek).</summary>
public sealed class DeepSeekProviderOptions() : LlmProviderOptionsBase("https://api.deepseek.com/v1", "DeepSeek");

/// <summary>OpenRouter (LlmProviders:OpenRouter).</summary>
public sealed class OpenRouterProviderOptions() : LlmProviderOptionsBase("https://openrouter.ai/api/v1", "OpenRouter");

/// <summary>xAI Grok (LlmProviders:Grok).</summary>
public sealed class GrokProviderOptions() : LlmProviderOptionsBase("https://api.x.ai/v1", "Grok");

/// <summary>Hugging Face inference router (LlmProviders:HuggingFace).</summary>
public sealed class HuggingFaceProviderOptions() : LlmProviderOptionsBase("https://router.huggingface.co/v1", "HuggingFace");

/// <summary>Venice (LlmProviders:Venice).</summary>
public sealed class VeniceProviderOptions() : LlmProviderOptionsBase("https://api.venice.ai/api/v1", "Venice")
{
    /// <summary>The model tried first when another model declines a request.</summary>
    public string? DeclineFallbackModel { get; set; }
}

/// <summary>A local Ollama server (LlmProviders:Ollama); its Endpoint is the native API root, without /v1.</summary>
public sealed class OllamaProviderOptions() : LlmProviderOptionsBase("http://127.0.0.1:11434")
{
    /// <summary>Further Ollama servers besides <see cref="LlmProviderOptionsBase.Endpoint"/>.</summary>
    public List<string> Nodes { get; set; } = [];

    /// <summary>Whether a call that names a model the server lacks pulls it first.</summary>
    public bool AutoPullMissingModels { get; set; } = true;
}

/// <summary>A local LM Studio (or other OpenAI-compatible) server (LlmProviders:LMStudio).</summary>
public sealed class LMStudioProviderOptions() : LlmProviderOptionsBase("http://127.0.0.1:1234/v1");

using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting;

/// <summary>The hosted providers <see cref="LlmRoutingServiceCollectionExtensions.AddSydeTorLlmRouting"/> registers.</summary>
[Flags]
public enum LlmCloudProviders
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>OpenAI.</summary>
    OpenAI = 1,
    /// <summary>Anthropic Claude.</summary>
    Anthropic = 2,
    /// <summary>Google Gemini.</summary>
    Gemini = 4,
    /// <summary>DeepSeek.</summary>
    DeepSeek = 8,
    /// <summary>OpenRouter.</summary>
    OpenRouter = 16,
    /// <summary>xAI Grok.</summary>
    Grok = 32,
    /// <summary>Hugging Face.</summary>
    HuggingFace = 64,
    /// <summary>Venice.</summary>
    Venice = 128,
    /// <summary>Every hosted provider.</summary>
    All = OpenAI | Anthropic | Gemini | DeepSeek | OpenRouter | Grok | HuggingFace | Venice,
}

/// <summary>How a local Ollama server is registered.</summary>
public enum OllamaRegistration
{
    /// <summary>Not registered.</summary>
    None,
    /// <summary>Registered for plain chat: tool definitions are not sent to it.</summary>
    ChatOnly,
    /// <summary>Registered with Ollama's native tool calling, and consulted by the router like any provider row.</summary>
    NativeToolsAndAdvisor,
}

/// <summary>What the routing services are built from: the host's stores and which providers to register.</summary>
public sealed class LlmRoutingOptions
{
    internal ServiceDescriptor? SettingsProvider { get; private set; }
    internal ServiceDescriptor? UsageTracker { get; private set; }
    internal ServiceDescriptor? ApiKeyProvider { get; private set; }
    internal ServiceDescriptor? CapabilitiesService { get; private set; }
    internal ServiceDescriptor? CostService { get; private set; }

    /// <summary>The hosted providers to register.</summary>
    public LlmCloudProviders CloudProviders { get; set; } = LlmCloudProviders.None;

    /// <summary>How Ollama is registered.</summary>
    public OllamaRegistration Ollama { get; set; } = OllamaRegistration.None;

    /// <summary>Whether a local LM Studio server is registered.</summary>
    public bool IncludeLMStudio { get; set; }

    /// <summary>Whether the subscription CLIs (Claude Code, Codex, Gemini CLI, Grok) are registered as providers.</summary>
    public bool IncludeSubscriptionCliProviders { get; set; }

    /// <summary>Whether the router chooses from the saved provider rows when a call names no provider.</summary>
    public bool IncludeDynamicRoutingAdvisors { get; set; }

    /// <summary>Whether the tool-use router (<see cref="ILlmRouter"/>) is registered.</summary>
    public bool IncludeToolUseProviders { get; set; }

    /// <summary>Where provider rows are kept.</summary>
    public void UseSettingsProvider(Func<IServiceProvider, ILlmSettingsProvider> factory, ServiceLifetime lifetime = ServiceLifetime.Singleton) =>
        SettingsProvider = ServiceDescriptor.Describe(typeof(ILlmSettingsProvider), factory, lifetime);

    /// <summary>Where calls are recorded.</summary>
    public void UseUsageTracker(Func<IServiceProvider, ILlmUsageTracker> factory, ServiceLifetime lifetime = ServiceLifetime.Singleton) =>
        UsageTracker = ServiceDescriptor.Describe(typeof(ILlmUsageTracker), factory, lifetime);

    /// <summary>Where API keys are kept.</summary>
    public void UseApiKeyProvider(Func<IServiceProvider, ILlmApiKeyProvider> factory, ServiceLifetime lifetime = ServiceLifetime.Singleton) =>
        ApiKeyProvider = ServiceDescriptor.Describe(typeof(ILlmApiKeyProvider), factory, lifetime);

    /// <summary>What answers capability questions.</summary>
    public void UseCapabilitiesService<T>(ServiceLifetime lifetime = ServiceLifetime.Singleton) where T : class, ILlmCapabilitiesService =>
        CapabilitiesService = ServiceDescriptor.Describe(typeof(ILlmCapabilitiesService), typeof(T), lifetime);

    /// <summary>What prices calls.</summary>
    public void UseCostService<T>(ServiceLifetime lifetime = ServiceLifetime.Singleton) where T : class, ILlmCostService =>
        CostService = ServiceDescriptor.Describe(typeof(ILlmCostService), typeof(T), lifetime);
}

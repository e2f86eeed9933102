/*
 * Runs the caller's configure on a fresh LlmRoutingOptions, adds the store registrations it
 * collected, then appends one ILlmProvider singleton per selected provider. The registry and the
 * router are factories resolved later, so they see every ILlmProvider in the container at that
 * time, including any registered outside this method. Settings, usage, cost and audit services are
 * fetched with GetService, so each may be absent.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Providers.AnthropicClaude;
using SydeTor.LlmRouting.Providers.Gemini;
using SydeTor.LlmRouting.Providers.OpenAi;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;
using SydeTor.LlmRouting.Providers.OpenRouter;
using SydeTor.LlmRouting.Providers.Venice;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

/// <summary>Registers the model providers, their registry and the router.</summary>
public static class LlmRoutingServiceCollectionExtensions
{
    /// <summary>Registers the host's stores, the providers <paramref name="configure"/> selects, an
    /// <see cref="ILlmProviderRegistry"/> holding them and, with IncludeToolUseProviders, an <see cref="ILlmRouter"/>.</summary>
    public static IServiceCollection AddSydeTorLlmRouting(this IServiceCollection services, Action<LlmRoutingOptions> configure)
    {
        var options = new LlmRoutingOptions();
        configure(options);
        services.AddHttpClient();
        services.AddOptions();
        // Descriptors are appended with Add, so if the host already registered the same service,
        // single resolution returns this later one; options never set are skipped.
        foreach (var descriptor in new[] { options.SettingsProvider, options.UsageTracker, options.ApiKeyProvider, options.CapabilitiesService, options.CostService })
        {
            if (descriptor is not null) services.Add(descriptor);
        }

        var cloud = options.CloudProviders;
        // Each flag is tested on its own; All sets every bit, so all eight hosted providers are
        // appended, each call adding a new registration.
        if (cloud.HasFlag(LlmCloudProviders.OpenAI)) services.AddSingleton<ILlmProvider, OpenAiProvider>();
        if (cloud.HasFlag(LlmCloudProviders.Anthropic)) services.AddSingleton<ILlmProvider, ClaudeProvider>();
        if (cloud.HasFlag(LlmCloudProviders.Gemini)) services.AddSingleton<ILlmProvider, GeminiProvider>();
        if (cloud.HasFlag(LlmCloudProviders.DeepSeek)) services.AddSingleton<ILlmProvider, DeepSeekProvider>();
        if (cloud.HasFlag(LlmCloudProviders.OpenRouter)) services.AddSingleton<ILlmProvider, OpenRouterProvider>();
        if (cloud.HasFlag(LlmCloudProviders.Grok)) services.AddSingleton<ILlmProvider, GrokProvider>();
        if (cloud.HasFlag(LlmCloudProviders.HuggingFace)) services.AddSingleton<ILlmProvider, HuggingFaceProvider>();
        if (cloud.HasFlag(LlmCloudProviders.Venice)) services.AddSingleton<ILlmProvider, VeniceProvider>();
        if (options.IncludeLMStudio) services.AddSingleton<ILlmProvider, LMStudioProvider>();

        // The setup client is registered whether or not Ollama is, and TryAdd keeps one the host
        // added earlier.
        services.TryAddSingleton<OllamaSetupClient>();
        if (options.Ollama != OllamaRegistration.None)
        {
            // The mode is read once here and captured, so changing the options object afterwards
            // does not affect the factory.
            var nativeTools = options.Ollama == OllamaRegistration.NativeToolsAndAdvisor;
            services.TryAddSingleton<ILocalLlmRuntimeManager, LocalLlmRuntimeManager>();
            // A factory is needed to pass the nativeTools flag; the logger and artifact admission
            // are optional and may resolve to null.
            services.AddSingleton<ILlmProvider>(sp => new OllamaProvider(
                sp.GetRequiredService<IOptions<OllamaProviderOptions>>(),
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<OllamaSetupClient>(),
                sp.GetService<ILogger<OllamaProvider>>(),
                nativeTools,
                sp.GetService<IOllamaArtifactAdmission>(),
                sp.GetRequiredService<ILocalLlmRuntimeManager>()));
        }

        services.TryAddSingleton<SubscriptionCliSetupService>();
        if (options.IncludeSubscriptionCliProviders)
        {
            // Each foreach iteration captures its own name, so every subscription CLI provider
            // gets a distinct one.
            foreach (var name in SubscriptionCliProviders.Names)
            {
                services.AddSingleton<ILlmProvider>(sp => new SubscriptionCliProvider(
                    name,
                    sp.GetRequiredService<SubscriptionCliSetupService>(),
                    sp.GetRequiredService<IOptions<SubscriptionCliProviderOptions>>()));
            }
        }

        // TryAdd leaves a registry the host registered earlier in place.
        services.TryAddSingleton<ILlmProviderRegistry>(sp => new LlmProviderRegistry(sp.GetServices<ILlmProvider>()));
        if (options.IncludeToolUseProviders)
        {
            // With advisors off the router gets a null settings provider even when one is
            // registered, so it never chooses from saved rows.
            var advised = options.IncludeDynamicRoutingAdvisors;
            services.TryAddSingleton<ILlmRouter>(sp => new LlmRouter(
                sp.GetRequiredService<ILlmProviderRegistry>(),
                advised ? sp.GetService<ILlmSettingsProvider>() : null,
                sp.GetService<ILlmUsageTracker>(),
                sp.GetService<ILlmCostService>(),
                sp.GetService<ILlmRoutingAuditStore>()));
        }

        return services;
    }
}

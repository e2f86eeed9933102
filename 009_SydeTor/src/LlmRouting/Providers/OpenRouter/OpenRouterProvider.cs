using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;

namespace SydeTor.LlmRouting.Providers.OpenRouter;

/// <summary>OpenRouter's OpenAI-style API (LlmProviders:OpenRouter).</summary>
public sealed class OpenRouterProvider(IOptions<OpenRouterProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<OpenRouterProvider>? logger = null)
    : OpenAiCompatibleProvider("OpenRouter", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

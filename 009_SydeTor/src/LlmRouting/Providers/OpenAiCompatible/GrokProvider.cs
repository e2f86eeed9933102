using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.OpenAiCompatible;

/// <summary>xAI Grok's OpenAI-style API (LlmProviders:Grok).</summary>
public sealed class GrokProvider(IOptions<GrokProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<GrokProvider>? logger = null)
    : OpenAiCompatibleProvider("Grok", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

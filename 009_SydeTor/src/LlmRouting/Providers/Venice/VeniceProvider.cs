using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;

namespace SydeTor.LlmRouting.Providers.Venice;

/// <summary>Venice's OpenAI-style API (LlmProviders:Venice).</summary>
public sealed class VeniceProvider(IOptions<VeniceProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<VeniceProvider>? logger = null)
    : OpenAiCompatibleProvider("Venice", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

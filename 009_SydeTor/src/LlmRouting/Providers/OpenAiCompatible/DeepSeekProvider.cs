using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.OpenAiCompatible;

/// <summary>DeepSeek's OpenAI-style API (LlmProviders:DeepSeek).</summary>
public sealed class DeepSeekProvider(IOptions<DeepSeekProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<DeepSeekProvider>? logger = null)
    : OpenAiCompatibleProvider("DeepSeek", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

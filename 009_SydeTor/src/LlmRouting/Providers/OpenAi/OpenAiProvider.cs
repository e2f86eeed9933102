using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;

namespace SydeTor.LlmRouting.Providers.OpenAi;

/// <summary>OpenAI's chat completions API (LlmProviders:OpenAI).</summary>
public sealed class OpenAiProvider(IOptions<OpenAIProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<OpenAiProvider>? logger = null)
    : OpenAiCompatibleProvider("OpenAI", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.OpenAiCompatible;

/// <summary>The Hugging Face inference router's OpenAI-style API (LlmProviders:HuggingFace).</summary>
public sealed class HuggingFaceProvider(IOptions<HuggingFaceProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<HuggingFaceProvider>? logger = null)
    : OpenAiCompatibleProvider("HuggingFace", options.Value.Endpoint, options.Value.DefaultModel, true, http, keys, logger);

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.OpenAiCompatible;

/// <summary>A local LM Studio server's OpenAI-style API (LlmProviders:LMStudio); it needs no key.</summary>
public sealed class LMStudioProvider(IOptions<LMStudioProviderOptions> options, IHttpClientFactory http, ILlmApiKeyProvider keys, ILogger<LMStudioProvider>? logger = null)
    : OpenAiCompatibleProvider("LMStudio", options.Value.Endpoint, options.Value.DefaultModel, false, http, keys, logger), ICredentialFreeLlmProvider;

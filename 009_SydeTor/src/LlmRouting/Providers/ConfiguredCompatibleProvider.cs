using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers.OpenAiCompatible;

namespace SydeTor.LlmRouting.Providers;

/// <summary>An added OpenAI-compatible model source as its own provider, named after the source.</summary>
public sealed class ConfiguredCompatibleProvider : OpenAiCompatibleProvider
{
    private ConfiguredCompatibleProvider(ConfiguredModelSource source, ILlmApiKeyProvider keys, IHttpClientFactory http, ILogger logger)
        : base(source.Provider, source.Endpoint!, source.Model, source.RequiresApiKey, http, keys, logger,
            () => string.IsNullOrWhiteSpace(source.ApiKeyEnvironmentVariable) ? null : Environment.GetEnvironmentVariable(source.ApiKeyEnvironmentVariable))
    {
    }

    /// <summary>The provider for <paramref name="source"/>; its key comes from the key store, else from the source's environment variable.</summary>
    public static ILlmProvider Create(ConfiguredModelSource source, ILlmApiKeyProvider keys, IHttpClientFactory http, ILoggerFactory loggers)
    {
        source.Validate();
        return new ConfiguredCompatibleProvider(source, keys, http, loggers.CreateLogger<ConfiguredCompatibleProvider>());
    }
}

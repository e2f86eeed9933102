using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Configuration;

/// <summary>Which providers run models on this machine.</summary>
public static class LlmProviderLocalityPolicy
{
    /// <summary>Whether the row's server is on this machine: its endpoint (or, for Ollama and LM Studio without one,
    /// their local default) is a loopback http(s) address.</summary>
    public static bool IsTrustedLocalProvider(LlmProviderSettings row)
    {
        var endpoint = row.Endpoint;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            endpoint = OllamaProviderFamily.IsLocalDaemon(row.ProviderName) ? new OllamaProviderOptions().Endpoint
                : row.ProviderName.Equals("LMStudio", StringComparison.OrdinalIgnoreCase) ? new LMStudioProviderOptions().Endpoint
                : null;
        }

        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.IsLoopback && uri.Scheme is "http" or "https";
    }
}

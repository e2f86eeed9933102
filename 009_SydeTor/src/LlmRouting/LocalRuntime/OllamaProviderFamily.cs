namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Names the providers that go through Ollama.</summary>
public static class OllamaProviderFamily
{
    /// <summary>Whether <paramref name="provider"/> is the one local Ollama daemon (LlmProviders:Ollama).</summary>
    public static bool IsLocalDaemon(string provider) => provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="provider"/> is served by an Ollama server: the daemon or a provider named after it.</summary>
    public static bool IsOllamaFamily(string provider) => provider.StartsWith("Ollama", StringComparison.OrdinalIgnoreCase);
}

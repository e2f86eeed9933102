using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>The providers registered in the container, plus any added while the host runs, by name (any case).</summary>
public sealed class LlmProviderRegistry : ILlmProviderRegistry
{
    private readonly ConcurrentDictionary<string, ILlmProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A registry holding <paramref name="providers"/>; of two with one name the later wins.</summary>
    public LlmProviderRegistry(IEnumerable<ILlmProvider> providers)
    {
        foreach (var provider in providers) RegisterProvider(provider);
    }

    /// <inheritdoc />
    public ILlmProvider? GetProvider(string providerName) =>
        _providers.TryGetValue(providerName, out var provider) ? provider : null;

    /// <inheritdoc />
    public IReadOnlyList<ILlmProvider> GetAllProviders() => [.. _providers.Values];

    /// <inheritdoc />
    public void RegisterProvider(ILlmProvider provider) => _providers[provider.ProviderName] = provider;
}

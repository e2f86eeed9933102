namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The providers a host has, by name.</summary>
public interface ILlmProviderRegistry
{
    /// <summary>The provider registered under <paramref name="providerName"/> (any case), or null.</summary>
    ILlmProvider? GetProvider(string providerName);

    /// <summary>Every registered provider.</summary>
    IReadOnlyList<ILlmProvider> GetAllProviders();

    /// <summary>Adds a provider, replacing one of the same name.</summary>
    void RegisterProvider(ILlmProvider provider);
}

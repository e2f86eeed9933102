namespace SydeTor.LlmRouting.Configuration;

/// <summary>Where the providers' API keys are kept.</summary>
public interface ILlmApiKeyProvider
{
    /// <summary>The key saved for <paramref name="providerName"/>, or null.</summary>
    Task<string?> GetApiKeyAsync(string providerName);

    /// <summary>Saves the key for <paramref name="providerName"/>.</summary>
    Task SetApiKeyAsync(string providerName, string apiKey);

    /// <summary>Whether a key is saved for <paramref name="providerName"/>.</summary>
    Task<bool> HasApiKeyAsync(string providerName);
}

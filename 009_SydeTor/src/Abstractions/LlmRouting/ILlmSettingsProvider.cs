namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Reads and saves each provider's connection settings.</summary>
public interface ILlmSettingsProvider
{
    /// <summary>Every saved provider row.</summary>
    Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync();

    /// <summary>The row saved for <paramref name="providerName"/> (any case), or null.</summary>
    Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName);

    /// <summary>Saves a row, replacing the one of the same provider.</summary>
    Task<ProviderSaveResult> SaveProviderAsync(LlmProviderSettings settings, ProviderSaveSource source = ProviderSaveSource.ExplicitUserAction);
}

/// <summary>What led to a settings save.</summary>
public enum ProviderSaveSource
{
    /// <summary>The person changed the settings.</summary>
    ExplicitUserAction,
    /// <summary>The host changed them on its own.</summary>
    Automatic,
}

/// <summary>Whether a save took, and why not.</summary>
public sealed record ProviderSaveResult(bool Success, string? Error = null);

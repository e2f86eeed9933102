using System;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Services;

namespace MileVan.Hosting.Llm;

/// <summary>
/// Adapts SydeTor's persisted <see cref="ILlmSettingsProvider"/> to its separate API-key
/// SPI. Keys are stored in the provider settings as <c>ApiKey</c>.
/// </summary>
public sealed class SettingsApiKeyProvider : ILlmApiKeyProvider
{
    private readonly ILlmSettingsProvider _settings;

    public SettingsApiKeyProvider(ILlmSettingsProvider settings)
    {
        _settings = settings;
    }

    /// <summary>Returns the persisted API key, or null when none exists.</summary>
    public async Task<string?> GetApiKeyAsync(string providerName)
    {
        // Provider names are mapped to their canonical form first, so an "anthropic" or "google"
        // key reads and writes the same entry as Claude or Gemini.
        var settings = await _settings.GetProviderSettingsAsync(Canonical(providerName)).ConfigureAwait(false);
        return settings?.ApiKey;
    }

    /// <summary>Persists the API key through the settings provider's save path.</summary>
    public async Task SetApiKeyAsync(string providerName, string apiKey)
    {
        // Only the two aliases match case-insensitively. Any other name passes through with its
        // original casing.
        var name = Canonical(providerName);
        // When no settings exist yet, the first key creates the provider entry.
        var settings = await _settings.GetProviderSettingsAsync(name).ConfigureAwait(false)
                       ?? new LlmProviderSettings { ProviderName = name };
        settings.ApiKey = apiKey;
        // Storing a key always enables the provider, even if it was disabled before.
        settings.IsEnabled = true;
        var save = await _settings.SaveProviderAsync(settings).ConfigureAwait(false);
        // A rejected save becomes an exception. The fallback message covers a rejection that gives
        // no error text.
        if (!save.Success)
            throw new InvalidOperationException(save.Error ?? "The provider changed. Reload before saving.");
    }

    /// <summary>Removes the API key from the persisted settings without touching anything else.</summary>
    public async Task ClearApiKeyAsync(string providerName, string? expectedApiKey = null)
    {
        var settings = await _settings.GetProviderSettingsAsync(Canonical(providerName)).ConfigureAwait(false);
        // When there is nothing to clear, this returns without saving, so it cannot throw a save
        // failure.
        if (settings is null || string.IsNullOrEmpty(settings.ApiKey)) return;
        // When expectedApiKey is given, the key is cleared only if the stored key still matches it
        // exactly. A key replaced since the caller read it stays in place.
        if (expectedApiKey is not null &&
            !string.Equals(settings.ApiKey, expectedApiKey, StringComparison.Ordinal))
            return;
        settings.ApiKey = null;
        var save = await _settings.SaveProviderAsync(settings).ConfigureAwait(false);
        if (!save.Success)
            throw new InvalidOperationException(save.Error ?? "The provider changed. Reload before saving.");
    }

    /// <summary>Atomically imports a legacy cached key without overwriting a newer MileVan key.</summary>
    public async Task<string?> MigrateApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
    {
        // Only the JSON provider offers the locked consume. Other providers just report the
        // current key and never call adoptIfAbsent.
        if (_settings is not JsonFileLlmSettingsProvider settings)
            return await GetApiKeyAsync(providerName).ConfigureAwait(false);
        string? observed = null;
        await settings.TryConsumeProviderApiKeyAsync(Canonical(providerName), key =>
        {
            // observed stays null if the callback is never invoked.
            observed = key;
            return adoptIfAbsent(key);
        }).ConfigureAwait(false);
        return observed;
    }

    /// <summary>
    /// Clears the persisted key together with the authoritative store; the JSON provider does both
    /// under its own lock.
    /// </summary>
    public async Task<bool> ClearWithAuthorityAsync(string providerName, Func<Task<bool>> clearAuthoritative)
    {
        if (_settings is JsonFileLlmSettingsProvider settings)
            return await settings.ClearProviderApiKeyAsync(Canonical(providerName), clearAuthoritative).ConfigureAwait(false);

        // This fallback is not done under one lock: the key is read, cleared, then the
        // authoritative store is cleared. The result is true when either store held something.
        bool hadLegacyKey = !string.IsNullOrEmpty(await GetApiKeyAsync(providerName).ConfigureAwait(false));
        await ClearApiKeyAsync(providerName).ConfigureAwait(false);
        bool secretCleared = await clearAuthoritative().ConfigureAwait(false);
        return hadLegacyKey || secretCleared;
    }

    /// <summary>True when a non-empty API key is currently persisted.</summary>
    public async Task<bool> HasApiKeyAsync(string providerName)
    {
        return !string.IsNullOrEmpty(await GetApiKeyAsync(providerName).ConfigureAwait(false));
    }

    /// <summary>
    /// Canonical provider names: Claude/Gemini are the persisted keys, not the
    /// <c>anthropic</c>/<c>google</c> aliases, so normalise once here.
    /// </summary>
    private static string Canonical(string providerName) => providerName.ToUpperInvariant() switch
    {
        "ANTHROPIC" => "Claude",
        "GOOGLE" => "Gemini",
        _ => providerName,
    };
}

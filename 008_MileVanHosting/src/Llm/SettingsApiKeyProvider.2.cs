using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.Hosting.Llm;

/// <summary>
/// Reads and writes provider API keys through the LLM settings store, so the
/// settings UI and the local LLM service see one set of keys.
///
/// Key migration and authoritative clears use the
/// <see cref="SydeTor.LlmRouting.Services.JsonFileLlmSettingsProvider"/> store path
/// when the host uses it; on any other <see cref="ILlmSettingsProvider"/> the plain
/// get/save path applies.
/// </summary>
public sealed class SettingsApiKeyProvider : ILlmApiKeyProvider
{
    private readonly ILlmSettingsProvider _settings;

    public SettingsApiKeyProvider(ILlmSettingsProvider settings)
    {
        _settings = settings;
    }

    public async Task<string?> GetApiKeyAsync(string providerName)
    {
        var name = Canonical(providerName);
        var settings = await _settings.GetProviderSettingsAsync(name).ConfigureAwait(false);
        return settings?.ApiKey;
    }

    public async Task SetApiKeyAsync(string providerName, string apiKey)
    {
        var name = Canonical(providerName);
        // A missing provider entry is created here under the canonical name, so setting a key also
        // registers the provider.
        var settings = await _settings.GetProviderSettingsAsync(name).ConfigureAwait(false)
                       ?? new LlmProviderSettings { ProviderName = name };

        settings.ApiKey = apiKey;
        // Saving a key also enables the provider, even if it was disabled before.
        settings.IsEnabled = true;
        var result = await _settings.SaveProviderAsync(settings, ProviderSaveSource.ExplicitUserAction).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? "The provider changed. Reload before saving.");
    }

    public async Task ClearApiKeyAsync(string providerName, string? expectedApiKey = null)
    {
        var settings = await _settings.GetProviderSettingsAsync(Canonical(providerName)).ConfigureAwait(false);
        // Nothing to clear is a silent no-op, not an error.
        if (settings is null || string.IsNullOrEmpty(settings.ApiKey))
        {
            return;
        }

        // Identity guard: only clear when the stored key is still exactly the one the
        // caller saw, so a newer key entered in between is not deleted.
        if (expectedApiKey is not null
            && !string.Equals(settings.ApiKey, expectedApiKey, StringComparison.Ordinal))
        {
            return;
        }

        settings.ApiKey = null;
        var result = await _settings.SaveProviderAsync(settings, ProviderSaveSource.ExplicitUserAction).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? "The provider changed. Reload before saving.");
    }

    /// <summary>
    /// Migrates legacy <c>ApiKey</c> settings material. On a JSON-file settings provider the
    /// stored key is consumed through the provider, offered to <paramref name="adoptIfAbsent"/>,
    /// and the observed key (or <c>null</c>) is returned. On any other settings provider the
    /// current stored key is returned.
    /// </summary>
    public async Task<string?> MigrateApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
    {
        if (_settings is not SydeTor.LlmRouting.Services.JsonFileLlmSettingsProvider json)
        {
            // On other providers nothing is consumed or offered to adoptIfAbsent; the stored key
            // is only read.
            return await GetApiKeyAsync(providerName).ConfigureAwait(false);
        }

        // Canonicalize first (Anthropic→Claude, Google→Gemini) so a differently-cased
        // caller key still finds the stored credential.
        string? observed = null;
        await json.TryConsumeProviderApiKeyAsync(
            Canonical(providerName),
            key =>
            {
                observed = key;
                return adoptIfAbsent(key);
            }).ConfigureAwait(false);
        // Stays null when the provider never invoked the callback, for example when there was no
        // stored key.
        return observed;
    }

    /// <summary>
    /// Clears legacy <c>ApiKey</c> settings material together with the authoritative
    /// credential cleared by <paramref name="clearAuthoritative"/>. Returns whether any
    /// material was present and cleared.
    /// </summary>
    public async Task<bool> ClearWithAuthorityAsync(
        string providerName,
        Func<Task<bool>> clearAuthoritative)
    {
        if (_settings is SydeTor.LlmRouting.Services.JsonFileLlmSettingsProvider json)
        {
            return await json.ClearProviderApiKeyAsync(Canonical(providerName), clearAuthoritative)
                .ConfigureAwait(false);
        }

        // Capture the legacy ApiKey before clearing it, so the result reports whether
        // either the legacy or the authoritative credential was removed.
        var legacy = await GetApiKeyAsync(providerName).ConfigureAwait(false);
        var hadLegacyKey = !string.IsNullOrEmpty(legacy);
        // The legacy key is cleared before the authoritative one; if clearAuthoritative throws,
        // the legacy key is already gone.
        await ClearApiKeyAsync(providerName).ConfigureAwait(false);
        var hadAuthoritativeKey = await clearAuthoritative().ConfigureAwait(false);
        return hadLegacyKey || hadAuthoritativeKey;
    }

    public async Task<bool> HasApiKeyAsync(string providerName)
    {
        var key = await GetApiKeyAsync(providerName).ConfigureAwait(false);
        return !string.IsNullOrEmpty(key);
    }

    /// <summary>
    /// Only "anthropic" and "google" are remapped, in any casing; every other name passes through
    /// unchanged with its original casing.
    /// </summary>
    private static string Canonical(string providerName) => providerName.ToUpperInvariant() switch
    {
        "ANTHROPIC" => "Claude",
        "GOOGLE" => "Gemini",
        _ => providerName,
    };
}

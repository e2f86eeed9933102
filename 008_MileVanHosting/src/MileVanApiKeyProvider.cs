using Microsoft.Extensions.Logging;
using MileVan.Hosting.Llm;
using MileVan.Hosting.Secrets;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Secrets;

namespace MileVan.Hosting;

/// <summary>
/// The model providers' API keys as the app uses them: kept in the vault, with a key still in the
/// older settings file moved into the vault the first time it is read.
/// </summary>
public sealed class MileVanApiKeyProvider : ILlmApiKeyProvider
{
    private readonly VaultApiKeyProvider _vault;
    private readonly SettingsApiKeyProvider _settings;
    private readonly LlmProvidersOptions _options;
    private readonly ILogger<MileVanApiKeyProvider> _logger;

    /// <summary>Initializes a new instance of the <see cref="MileVanApiKeyProvider"/> class.</summary>
    public MileVanApiKeyProvider(VaultApiKeyProvider vault, SettingsApiKeyProvider settings, LlmProvidersOptions options, ILogger<MileVanApiKeyProvider> logger)
    {
        _vault = vault;
        _settings = settings;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string?> GetApiKeyAsync(string providerName)
    {
        var key = await _vault.GetApiKeyAsync(providerName).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(key)) return key;

        var legacy = await _settings.MigrateApiKeyAsync(providerName, k => _vault.TrySetApiKeyIfAbsentAsync(providerName, k)).ConfigureAwait(false);
        if (string.IsNullOrEmpty(legacy)) return null;
        _logger.LogInformation("Moved the {Provider} API key from the settings file into the vault.", VaultApiKeyProvider.Canonical(providerName));
        return await _vault.GetApiKeyAsync(providerName).ConfigureAwait(false) ?? legacy;
    }

    /// <summary>Stores the key in the vault and removes any copy left in the settings file.</summary>
    public async Task SetApiKeyAsync(string providerName, string apiKey)
    {
        await _vault.SetApiKeyAsync(providerName, apiKey).ConfigureAwait(false);
        await _settings.ClearApiKeyAsync(providerName).ConfigureAwait(false);
    }

    /// <summary>Removes the key from the vault and the settings file; true when either held one.</summary>
    public Task<bool> ClearApiKeyAsync(string providerName) =>
        _settings.ClearWithAuthorityAsync(providerName, () => _vault.ClearApiKeyAsync(providerName));

    /// <inheritdoc />
    public async Task<bool> HasApiKeyAsync(string providerName) =>
        await _vault.HasApiKeyAsync(providerName).ConfigureAwait(false)
        || await _settings.HasApiKeyAsync(providerName).ConfigureAwait(false);

    /// <summary>
    /// Whether the provider can be used: a key is saved, or it is a local server (Ollama, LM Studio)
    /// with an endpoint, which needs none.
    /// </summary>
    public async Task<bool> HasConfiguredApiKeyAsync(string providerName)
    {
        var local = VaultApiKeyProvider.Canonical(providerName).ToUpperInvariant() switch
        {
            "OLLAMA" => _options.Ollama.Endpoint,
            "LMSTUDIO" => _options.LMStudio.Endpoint,
            _ => null,
        };
        return !string.IsNullOrWhiteSpace(local) || await HasApiKeyAsync(providerName).ConfigureAwait(false);
    }

    /// <summary>Sets the key only while the vault row is still <paramref name="expected"/> (absent when null).</summary>
    public async Task<bool> SetApiKeyIfUnchangedAsync(string providerName, string apiKey, SecretEntry? expected, CancellationToken ct = default)
    {
        var provider = VaultApiKeyProvider.Canonical(providerName);
        var request = new SecretWriteRequest { Name = VaultApiKeyProvider.VaultName(provider), Value = apiKey.Trim(), Kind = SecretKinds.ApiKey, Notes = provider + " API key" };
        var saved = expected is null
            ? await _vault.Vault.TryCreateAsync(request, ct).ConfigureAwait(false)
            : await Conditional().TrySetAsync(request, expected, ct).ConfigureAwait(false);
        if (saved) await _settings.ClearApiKeyAsync(provider).ConfigureAwait(false);
        return saved;
    }

    /// <summary>Removes the key only while the vault row is still <paramref name="expected"/>; nothing to remove counts as done.</summary>
    public async Task<bool> ClearApiKeyIfUnchangedAsync(string providerName, SecretEntry? expected, CancellationToken ct = default)
    {
        var cleared = expected is null || await Conditional().TryDeleteAsync(expected, ct).ConfigureAwait(false);
        if (cleared) await _settings.ClearApiKeyAsync(VaultApiKeyProvider.Canonical(providerName)).ConfigureAwait(false);
        return cleared;
    }

    private IConditionalSecretVault Conditional() =>
        _vault.Vault as IConditionalSecretVault ?? throw new InvalidOperationException("This vault does not support checked setting changes.");
}

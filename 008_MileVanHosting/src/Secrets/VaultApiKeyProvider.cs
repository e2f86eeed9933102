using System.Globalization;

using SydeTor.LlmRouting.Configuration;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Reads cloud API keys from the vault, so adding an API key no longer writes a
/// plain-text file.
/// </summary>
public sealed class VaultApiKeyProvider : ILlmApiKeyProvider
{
    private readonly ISecretVault _vault;

    public VaultApiKeyProvider(ISecretVault vault)
    {
        _vault = vault;
    }

    /// <summary>The store itself, for the code that lists and edits them.</summary>
    public ISecretVault Vault => _vault;

    /// <summary>The provider's canonical name, so <c>claude</c> and <c>Anthropic</c> agree.</summary>
    public static string Canonical(string providerName) => providerName.Trim().ToUpperInvariant() switch
    {
        "ANTHROPIC" or "CLAUDE" => "Claude",
        "GOOGLE" or "GEMINI" => "Gemini",
        "XAI" or "GROK" => "Grok",
        "HF" or "HUGGINGFACE" => "HuggingFace",
        "OPENROUTERAI" or "OPENROUTER" => "OpenRouter",
        _ => providerName.Trim(),
    };

    /// <summary>
    /// Aliases collapse to one vault name: "claude" and " Anthropic " both become "Claude". Unknown
    /// providers keep their trimmed spelling.
    /// </summary>
    public static string VaultName(string providerName) => SecretNames.ForLlmProvider(Canonical(providerName));

    public Task<string?> GetApiKeyAsync(string providerName)
        => _vault.GetValueAsync(VaultName(providerName));

    /// <summary>
    /// A durable reference for the account's key: the vault entry's name and
    /// update instant, never the value, so a rotation is still a change.
    /// </summary>
    public async Task<string?> GetCredentialReferenceAsync(string providerName)
    {
        // The "O" round-trip format with the invariant culture keeps the reference string the same
        // across locales, and it changes whenever the entry is updated.
        var entry = await _vault.GetEntryAsync(VaultName(providerName)).ConfigureAwait(false);
        return entry is null
            ? null
            : "vault:" + entry.Name + ":" + entry.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture);
    }

    public async Task<LlmCredential> GetCredentialAsync(string providerName)
    {
        var apiKey = await GetApiKeyAsync(providerName).ConfigureAwait(false);
        // A missing or empty key gives a credential with neither a key nor a reference. The
        // reference is read only after the value.
        return string.IsNullOrEmpty(apiKey)
            ? new LlmCredential(null, null)
            : new LlmCredential(apiKey, await GetCredentialReferenceAsync(providerName).ConfigureAwait(false));
    }

    /// <summary>
    /// The key is trimmed so a pasted newline is not stored, and the kind is always "api-key".
    /// </summary>
    public Task SetApiKeyAsync(string providerName, string apiKey)
    {
        var provider = Canonical(providerName);
        return _vault.SetAsync(new SecretWriteRequest
        {
            Name = SecretNames.ForLlmProvider(provider),
            Value = apiKey.Trim(),
            Kind = "api-key",
            Notes = provider + " API key",
        });
    }

    /// <summary>
    /// Sets the key only when the vault holds nothing for the account, so filing
    /// an imported key never replaces one the user set afterwards.
    /// </summary>
    public Task<bool> TrySetApiKeyIfAbsentAsync(string providerName, string apiKey)
    {
        var provider = Canonical(providerName);
        // TryCreateAsync, not SetAsync, so an existing entry for the provider is left as it is.
        return _vault.TryCreateAsync(new SecretWriteRequest
        {
            Name = SecretNames.ForLlmProvider(provider),
            Value = apiKey.Trim(),
            Kind = "api-key",
            Notes = provider + " API key",
        });
    }

    public Task<bool> ClearApiKeyAsync(string providerName)
        => _vault.DeleteAsync(VaultName(providerName));

    public Task<bool> HasApiKeyAsync(string providerName)
        => _vault.HasAsync(VaultName(providerName));
}

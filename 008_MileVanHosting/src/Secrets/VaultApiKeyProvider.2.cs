using System.Globalization;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// LLM provider API key storage backed by the universal secret vault. This is
/// not a second vault: it delegates every read, write and removal to the shared
/// <see cref="ISecretVault"/>.
/// </summary>
/// <remarks>
/// Keys are stored under the vault name <see cref="SecretNames.ForLlmProvider"/>
/// gives the canonical provider name, so the model can reference a key instead
/// of holding the plain token.
///
/// Implements <see cref="SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider"/>
/// so LLM routing reads and writes provider keys through the vault.
/// </remarks>
public sealed class VaultApiKeyProvider : SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider
{
    private readonly ISecretVault vault;

    public VaultApiKeyProvider(ISecretVault vault)
    {
        this.vault = vault;
    }

    /// <summary>The underlying universal vault this provider reads and writes through.</summary>
    public ISecretVault Vault => vault;

    /// <summary>
    /// Canonical provider names. Anything else is taken at face value.
    /// </summary>
    public static string Canonical(string providerName) =>
        providerName.Trim().ToUpperInvariant() switch
        {
            "ANTHROPIC" or "CLAUDE" => "Claude",
            "GOOGLE" or "GEMINI" => "Gemini",
            "XAI" or "GROK" => "Grok",
            "HF" or "HUGGINGFACE" => "HuggingFace",
            "OPENROUTERAI" or "OPENROUTER" => "OpenRouter",
            _ => providerName.Trim(),
        };

    /// <summary>The vault name for a provider's API key.</summary>
    public static string VaultName(string providerName) =>
        SecretNames.ForLlmProvider(Canonical(providerName));

    /// <summary>The stored key for <paramref name="providerName"/>, or null when none is saved.</summary>
    public Task<string?> GetApiKeyAsync(string providerName) =>
        vault.GetValueAsync(VaultName(providerName));

    /// <summary>A reference to the stored entry (vault name and last update time), or null when none is saved.</summary>
    public async Task<string?> GetCredentialReferenceAsync(string providerName)
    {
        var entry = await vault.GetEntryAsync(VaultName(providerName)).ConfigureAwait(false);
        return entry is null ? null :
            "vault:" + entry.Name + ":" + entry.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture);
    }

    public async Task<SydeTor.LlmRouting.Configuration.LlmCredential> GetCredentialAsync(string providerName)
    {
        var value = await GetApiKeyAsync(providerName).ConfigureAwait(false);
        // A missing key and an empty stored key are treated alike: both give a credential with no
        // value and no reference.
        if (string.IsNullOrEmpty(value))
        {
            return new SydeTor.LlmRouting.Configuration.LlmCredential(null, null);
        }
        // The value and the reference are read in two separate vault calls, so a write between
        // them can pair a value with a newer timestamp.
        return new SydeTor.LlmRouting.Configuration.LlmCredential(
            value,
            await GetCredentialReferenceAsync(providerName).ConfigureAwait(false));
    }

    /// <summary>
    /// Stores (or replaces) the key for <paramref name="providerName"/>.
    /// </summary>
    public Task SetApiKeyAsync(string providerName, string apiKey)
    {
        var canonical = Canonical(providerName);
        return vault.SetAsync(new SecretWriteRequest
        {
            Name = SecretNames.ForLlmProvider(canonical),
            Value = apiKey.Trim(),
            Kind = "api-key",
            Notes = $"{canonical} API key",
        });
    }

    /// <summary>
    /// Writes the key only when nothing is stored already, so a value already
    /// sitting in the vault is preserved.
    /// </summary>
    public Task<bool> TrySetApiKeyIfAbsentAsync(string providerName, string apiKey)
    {
        var canonical = Canonical(providerName);
        // Uses TryCreate rather than Set, so an existing key, even one that differs, is never
        // overwritten by this path.
        return vault.TryCreateAsync(new SecretWriteRequest
        {
            Name = SecretNames.ForLlmProvider(canonical),
            Value = apiKey.Trim(),
            Kind = "api-key",
            Notes = $"{canonical} API key",
        });
    }

    /// <summary>Removes the stored key, leaving any other provider's key untouched.</summary>
    public Task<bool> ClearApiKeyAsync(string providerName) =>
        vault.DeleteAsync(VaultName(providerName));

    /// <summary>True when a key is stored for <paramref name="providerName"/>.</summary>
    public Task<bool> HasApiKeyAsync(string providerName) =>
        vault.HasAsync(VaultName(providerName));
}

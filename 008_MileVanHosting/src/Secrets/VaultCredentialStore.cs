using SydeTor.Secrets;
using SydeTor.Services.Abstractions;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// <see cref="ICredentialStore"/> over the vault, so the OAuth logins and the
/// skill secret endpoint store credentials without writing a plain-text file.
/// </summary>
/// <remarks>
/// Names are stored verbatim: renaming them would change the key the
/// provider resolves by.
/// </remarks>
public sealed class VaultCredentialStore : ICredentialStore
{
    private readonly ISecretVault _vault;

    public VaultCredentialStore(ISecretVault vault)
    {
        _vault = vault;
    }

    /// <summary>The underlying vault, for the settings endpoints that need the entry, not the value.</summary>
    public ISecretVault Vault => _vault;

    /// <summary>
    /// The name is stored verbatim, and no kind, site or notes are set.
    /// </summary>
    public Task SetAsync(string name, string secret, CancellationToken ct = default)
        => _vault.SetAsync(new SecretWriteRequest { Name = name, Value = secret }, ct);

    public Task<string?> GetAsync(string name, CancellationToken ct = default)
        => _vault.GetValueAsync(name, ct);

    public Task<bool> HasAsync(string name, CancellationToken ct = default)
        => _vault.HasAsync(name, ct);

    /// <summary>
    /// The vault reports whether anything was removed, but this interface's Task drops that result.
    /// </summary>
    public Task DeleteAsync(string name, CancellationToken ct = default)
        => _vault.DeleteAsync(name, ct);

    public async Task<IReadOnlyList<string>> ListNamesAsync(CancellationToken ct = default)
    {
        var entries = await _vault.ListAsync(ct).ConfigureAwait(false);
        return [.. entries.Select(e => e.Name)];
    }

    /// <inheritdoc />
    /// <remarks>
    /// The single host the secret is bound to, or none.
    /// </remarks>
    public async Task<IReadOnlyList<string>> GetBoundHostsAsync(string name, CancellationToken ct = default)
    {
        var entry = await _vault.GetEntryAsync(name, ct).ConfigureAwait(false);
        // A missing entry and a blank site both count as unbound and give an empty list. A bound
        // entry gives exactly one host.
        return string.IsNullOrWhiteSpace(entry?.Site) ? [] : [entry!.Site!];
    }

    /// <inheritdoc />
    public Task<bool> TryBindHostOnFirstUseAsync(string name, string host, CancellationToken ct = default)
        => _vault.TrySetSiteAsync(name, host, overwriteExisting: false, ct);
}

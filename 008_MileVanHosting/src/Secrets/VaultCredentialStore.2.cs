/*
 * Exposes an ISecretVault through the ICredentialStore interface. Writes wrap the name and value
 * in a SecretWriteRequest; reads, checks and deletes pass straight to the vault. Listing keeps
 * only each entry's name, and host lookup reads the entry's Site.
 */
using SydeTor.Coding;
using SydeTor.Secrets;
using SydeTor.Services.Abstractions;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Adapts the current <see cref="ISecretVault"/> to the legacy credential-store seam.
/// Existing harness connections can keep resolving secrets while new subsystems depend
/// on explicit vault access.
/// </summary>
public sealed class VaultCredentialStore : ICredentialStore
{
    public VaultCredentialStore(ISecretVault vault)
    {
        Vault = vault;
    }

    public ISecretVault Vault { get; }

    public Task SetAsync(string name, string secret, CancellationToken ct = default) =>
        Vault.SetAsync(new SecretWriteRequest { Name = name, Value = secret }, ct);

    public Task<string?> GetAsync(string name, CancellationToken ct = default) =>
        Vault.GetValueAsync(name, ct);

    public Task<bool> HasAsync(string name, CancellationToken ct = default) =>
        Vault.HasAsync(name, ct);

    public Task DeleteAsync(string name, CancellationToken ct = default) =>
        Vault.DeleteAsync(name, ct);

    public async Task<IReadOnlyList<string>> ListNamesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<SecretEntry> entries = await Vault.ListAsync(ct).ConfigureAwait(false);
        // Only the names are kept; the rest of each entry is dropped.
        return entries.Select(static e => e.Name).ToList();
    }

    public async Task<IReadOnlyList<string>> GetBoundHostsAsync(
        string name,
        CancellationToken ct = default)
    {
        SecretEntry? entry = await Vault.GetEntryAsync(name, ct).ConfigureAwait(false);
        // A missing entry or a blank Site gives an empty list; otherwise the list holds just that
        // one Site.
        return string.IsNullOrWhiteSpace(entry?.Site) ? [] : [entry!.Site!];
    }
}

/*
 * Gives the web-search tools their key by reading, on each request, the vault secret that
 * MileVanWebSearch.SaveKeyAsync writes.
 */
using SydeTor.Coding.Web;
using SydeTor.Secrets;

namespace MileVan.Hosting.Web;

public sealed class VaultWebSearchKeySource : IWebSearchKeySource
{
    private ISecretVault _vault;

    public VaultWebSearchKeySource(ISecretVault vault)
    {
        _vault = vault;
    }

    public Task<string?> GetKeyAsync(CancellationToken ct)
    {
        return _vault.GetValueAsync("brave-search-api-key", ct);
    }
}

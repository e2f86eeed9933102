/*
 * Checks the life of the web search key in a vault. Saving trims the key, and the registered key
 * source hands it to the web tools. After removal, a search reports MissingKeyGuidance as its
 * error. A blank key is rejected.
 */
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Web;
using MileVan.Tests.Secrets;
using SydeTor.Coding.Web;
using SydeTor.Secrets;

namespace MileVan.Tests.Hosting;

public class MileVanWebSearchTests
{
    [Fact]
    public async Task The_search_key_is_set_read_by_the_tool_and_deleted()
    {
        using var profile = new TempProfile();
        var vault = SecretIntakeTests.Vault(profile);
        var services = new ServiceCollection().AddSingleton<ISecretVault>(vault);
        services.AddMileVanWebSearch();
        services.AddSydeTorWebTools();
        await using var provider = services.BuildServiceProvider();

        // Spaces around the key are trimmed on save, so the key source later returns BSAkey123.
        await MileVanWebSearch.SaveKeyAsync(vault, "  BSAkey123  ");
        Assert.True(await MileVanWebSearch.IsConfiguredAsync(vault));
        Assert.Equal("BSAkey123", await provider.GetRequiredService<IWebSearchKeySource>().GetKeyAsync(default));
        // The vault entry is expected to record the search API host as its site.
        Assert.Equal("api.search.brave.com", (await vault.GetEntryAsync(MileVanWebSearch.SecretName))!.Site);

        Assert.True(await MileVanWebSearch.RemoveKeyAsync(vault));
        Assert.False(await MileVanWebSearch.IsConfiguredAsync(vault));
        // With no key stored, the search returns an error value instead of throwing.
        var search = await provider.GetRequiredService<WebTools>().SearchAsync(new WebTools.SearchInput("dotnet 10"), default);
        Assert.Equal(MileVanWebSearch.MissingKeyGuidance, search.Error);
        // A key of only spaces is rejected rather than saved as empty.
        await Assert.ThrowsAsync<ArgumentException>(() => MileVanWebSearch.SaveKeyAsync(vault, "  "));
    }
}

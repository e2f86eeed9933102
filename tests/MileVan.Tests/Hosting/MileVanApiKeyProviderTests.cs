using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Hosting;
using MileVan.Hosting.Llm;
using MileVan.Hosting.Secrets;
using MileVan.Tests.Secrets;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.Tests.Hosting;

public class MileVanApiKeyProviderTests
{
    [Fact]
    public async Task A_key_in_the_settings_file_moves_to_the_vault_and_checked_writes_refuse_a_stale_row()
    {
        using var profile = new TempProfile();
        var vault = new VaultApiKeyProvider(SecretIntakeTests.Vault(profile));
        var legacy = new SettingsApiKeyProvider(new JsonLlmSettingsProvider(profile.Paths));
        var keys = new MileVanApiKeyProvider(vault, legacy, new LlmProvidersOptions(), NullLogger<MileVanApiKeyProvider>.Instance);
        await legacy.SetApiKeyAsync("anthropic", "sk-ant-legacy");

        Assert.Equal("sk-ant-legacy", await keys.GetApiKeyAsync("Claude"));
        Assert.Equal("sk-ant-legacy", await vault.Vault.GetValueAsync("llm.claude"));
        Assert.False(await legacy.HasApiKeyAsync("Claude"));

        var row = await vault.Vault.GetEntryAsync("llm.claude");
        await keys.SetApiKeyAsync("claude", "sk-ant-new");
        Assert.False(await keys.SetApiKeyIfUnchangedAsync("claude", "sk-ant-stale", row));
        Assert.Equal("sk-ant-new", await keys.GetApiKeyAsync("anthropic"));

        Assert.True(await keys.ClearApiKeyAsync("claude"));
        Assert.False(await keys.HasApiKeyAsync("claude"));
        Assert.True(await keys.HasConfiguredApiKeyAsync("Ollama"));
    }
}

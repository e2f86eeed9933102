/*
 * Checks connecting an app by OAuth, with SignInOverride in place of the browser sign-in. A
 * successful sign-in saves a server entry and keeps the token in the secret vault, and
 * disconnecting removes the entry. A sign-in whose result is bound to a different resource is
 * refused and saves nothing. A non-HTTP URL is refused as an argument error.
 */
using MileVan.Hosting.Apps;
using MileVan.Hosting.Mcp;
using MileVan.Tests.Secrets;
using SydeTor.Mcp.Core;

namespace MileVan.Tests.Hosting;

public class ConnectedAppsTests
{
    [Fact]
    public async Task A_browser_sign_in_saves_the_connection_and_disconnect_removes_it()
    {
        using var profile = new TempProfile();
        var vault = SecretIntakeTests.Vault(profile);
        var apps = new ConnectedApps(profile.Paths, vault)
        {
            SignInOverride = (url, scope, ct) => Task.FromResult(new McpOAuthResult("token-1", "crm.read", new Uri("https://crm.example.com/mcp")))
        };

        var connected = await apps.ConnectOAuthAsync("https://crm.example.com/mcp", "crm", null);
        Assert.Contains("with access: crm.read", connected);
        var saved = Assert.Single(await apps.ListAsync());
        Assert.Equal(("crm", true, false), (saved.Name, saved.Saved, saved.Running));
        // The entry is found under "CRM" though it was saved as "crm", so the lookup ignores case.
        var entry = new ExternalMcpServersFile(profile.Paths).ReadEntryForUpdate("CRM").Entry!;
        // The entry keeps only a reference to the token, naming exactly one vault secret.
        var secret = Assert.Single(SydeTor.Secrets.SecretReference.Names(entry.BearerTokenReference));
        Assert.Equal("token-1", await vault.GetValueAsync(secret));

        Assert.Equal("Disconnected crm.", await apps.DisconnectAsync("crm"));
        Assert.Empty(await apps.ListAsync());
    }

    [Fact]
    public async Task A_sign_in_bound_to_another_resource_is_refused_and_leaves_nothing()
    {
        using var profile = new TempProfile();
        var vault = SecretIntakeTests.Vault(profile);
        var apps = new ConnectedApps(profile.Paths, vault)
        {
            SignInOverride = (url, scope, ct) => Task.FromResult(new McpOAuthResult("token-2", null, new Uri("https://other.example.com/mcp")))
        };

        // The result names other.example.com while the request was for crm.example.com, so the
        // connection is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => apps.ConnectOAuthAsync("https://crm.example.com/mcp", "crm", null));
        Assert.Empty(await apps.ListAsync());
        // The refused sign-in left no token in the vault.
        Assert.Empty(await vault.ListAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => apps.ConnectOAuthAsync("ftp://crm.example.com/mcp", "crm", null));
    }
}

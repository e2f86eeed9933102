/*
 * Tests how coding tools reach an outside process over the host tool bridge. A catalog, a profile
 * resolver and the active-workspace and permission registries feed a CodingHostToolBridgeHost, and
 * a HostToolBridgeBroker wraps it. Clients either use a HostToolBridgeProxy bound to the broker's
 * endpoint and a conversation id, or call the broker directly. Tools are offered only while a
 * workspace turn for that conversation is entered, and the turn's plan mode and permission policy
 * can narrow or refuse them.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Native;
using SydeTor.Coding.Permissions;

namespace MileVan.Tests.Coding;

public sealed class HostToolBridgeTests
{
    [Fact]
    public async Task A_proxy_lists_and_calls_the_running_turns_tools_through_the_pipe()
    {
        var catalog = new CapabilityCatalog();
        // One read-only and one local-write tool, so each test can show which side effects a
        // turn's rules let through.
        catalog.Register(CodingProfileResolverTests.Tool("code.grep", ToolSideEffect.ReadOnly));
        catalog.Register(CodingProfileResolverTests.Tool("code.edit_file", ToolSideEffect.LocalWrite));
        var options = Options.Create(new CodingOptions());
        var workspaces = new ActiveCodingWorkspaces();
        var permissions = new ActiveCodingPermissions();
        var host = new CodingHostToolBridgeHost(workspaces, new CodingProfileResolver(catalog, options), options,
            new AsyncLocalCurrentTurnContextAccessor(), permissions);
        await using var broker = new HostToolBridgeBroker(host);
        // The proxy carries only the conversation id, so every list or call resolves against
        // whatever turn is active for "conv-1" at that moment.
        var proxy = new HostToolBridgeProxy(broker.GetEndpoint(), "conv-1");

        // Outside a turn the channel refuses.
        await Assert.ThrowsAsync<InvalidOperationException>(() => proxy.ListAsync(CancellationToken.None));

        using var turn = workspaces.Enter("conv-1", new CodingWorkspace { RepositoryRoot = Path.GetTempPath() },
            allowedTools: ["code.grep", "code.edit_file"]);
        var tools = await proxy.ListAsync(CancellationToken.None);
        // Dotted catalog names come back with underscores.
        Assert.Equal(["code_grep", "code_edit_file"], tools.Select(t => t.Name));
        Assert.True(tools[0].ReadOnly);

        var input = JsonSerializer.SerializeToElement(new { text = "hi" });
        var result = await proxy.CallAsync("code_grep", input, CancellationToken.None);
        Assert.False(result.IsError);
        // The expected text pairs the catalog name with the input's text field.
        Assert.Equal("code.grep:hi", result.Text);

        // A call the turn's policy would ask about is refused, since the bridge cannot ask.
        using (permissions.Enter("conv-1", CodingPermissionPolicy.From(CodingPermissionMode.AskRisky, null)))
        {
            var refused = await proxy.CallAsync("code_edit_file", input, CancellationToken.None);
            Assert.True(refused.IsError);
            Assert.Contains("approval", refused.Text);
        }
    }

    [Fact]
    public async Task Plan_turns_offer_only_read_only_tools()
    {
        var catalog = new CapabilityCatalog();
        catalog.Register(CodingProfileResolverTests.Tool("code.grep", ToolSideEffect.ReadOnly));
        catalog.Register(CodingProfileResolverTests.Tool("code.edit_file", ToolSideEffect.LocalWrite));
        var options = Options.Create(new CodingOptions());
        var workspaces = new ActiveCodingWorkspaces();
        // No permission registry is passed here, so only plan mode narrows the tools.
        var host = new CodingHostToolBridgeHost(workspaces, new CodingProfileResolver(catalog, options), options,
            new AsyncLocalCurrentTurnContextAccessor());
        await using var broker = new HostToolBridgeBroker(host);
        using var turn = workspaces.Enter("conv-2", new CodingWorkspace { RepositoryRoot = Path.GetTempPath() },
            planMode: true, allowedTools: ["code.grep", "code.edit_file"]);

        // Calls the broker directly with the conversation id, without going through the pipe.
        var tools = await broker.ListAsync("conv-2", CancellationToken.None);
        Assert.Equal(["code_grep"], tools!.Select(t => t.Name));
        // A null input is enough, because the plan-mode check refuses the call.
        var refused = await broker.CallAsync("conv-2", "code_edit_file", null, CancellationToken.None);
        Assert.True(refused.IsError);
        Assert.Contains("plan mode", refused.Text);
    }

    [Fact]
    public void Disposing_an_older_handle_keeps_a_newer_equal_entry_of_the_same_conversation()
    {
        var workspaces = new ActiveCodingWorkspaces();
        var workspace = new CodingWorkspace { RepositoryRoot = Path.GetTempPath() };
        var older = workspaces.Enter("conv-3", workspace);
        // Both handles register the same workspace instance for one conversation.
        using var newer = workspaces.Enter("conv-3", workspace);

        // Disposing the older handle must not remove the entry the newer handle still holds.
        older.Dispose();

        Assert.Same(workspace, workspaces.Get("conv-3"));
    }
}

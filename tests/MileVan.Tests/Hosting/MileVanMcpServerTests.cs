/*
 * Tests the MCP server by connecting an McpServer and an McpClient over two in-memory pipes, one
 * for each direction, so no process or socket is involved. The first test sends calls through a
 * HostToolBridgeProxy into a broker whose host serves a catalog tool to a workspace turn. That
 * turn is entered, with code.grep allowed, before the client connects. The second test passes no
 * proxy and expects an empty tool list and an error result for calls.
 */
using System.IO.Pipelines;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Mcp;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Native;
using MileVan.Tests.Coding;

namespace MileVan.Tests.Hosting;

public sealed class MileVanMcpServerTests
{
    private static async Task<(McpClient Client, IAsyncDisposable Server)> ConnectAsync(HostToolBridgeProxy? proxy)
    {
        var toServer = new Pipe();
        var toClient = new Pipe();
        // The server reads from toServer and writes to toClient, and the client below gets the
        // opposite ends, so each pipe carries one direction.
        var server = McpServer.Create(new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()), MileVanMcpServer.ServerOptions(proxy));
        // RunAsync is not awaited because it keeps serving until the server is disposed. Awaiting
        // it here would block before the client could connect.
        _ = server.RunAsync();
        var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
        return (client, server);
    }

    [Fact]
    public async Task The_milevan_server_lists_and_calls_the_running_turns_host_tools()
    {
        var catalog = new CapabilityCatalog();
        catalog.Register(CodingProfileResolverTests.Tool("code.grep", ToolSideEffect.ReadOnly));
        var options = Options.Create(new CodingOptions());
        var workspaces = new ActiveCodingWorkspaces();
        var host = new CodingHostToolBridgeHost(workspaces, new CodingProfileResolver(catalog, options), options, new AsyncLocalCurrentTurnContextAccessor());
        await using var broker = new HostToolBridgeBroker(host);
        // The turn is entered for conversation conv-1, the same id the proxy carries below, and
        // only code.grep is allowed. Disposing turn ends it.
        using var turn = workspaces.Enter("conv-1", new CodingWorkspace { RepositoryRoot = Path.GetTempPath() }, allowedTools: ["code.grep"]);

        var (client, server) = await ConnectAsync(new HostToolBridgeProxy(broker.GetEndpoint(), "conv-1"));
        await using var _ = server;
        await using var __ = client;

        Assert.Equal("milevan", client.ServerInfo.Name);
        var tool = Assert.Single(await client.ListToolsAsync());
        // The dotted catalog id is expected to appear as code_grep, and the tool's ReadOnly side
        // effect as the read-only hint.
        Assert.Equal(("code_grep", true), (tool.Name, tool.ProtocolTool.Annotations?.ReadOnlyHint));
        var result = await client.CallToolAsync("code_grep", new Dictionary<string, object?> { ["text"] = "hi" });
        Assert.False(result.IsError);
        // The expected text joins the tool id and the text argument, which shows the call reached
        // the catalog tool through proxy and broker.
        Assert.Equal("code.grep:hi", Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public async Task Without_a_host_connection_it_lists_nothing_and_answers_calls_with_an_error()
    {
        var (client, server) = await ConnectAsync(null);
        await using var _ = server;
        await using var __ = client;

        Assert.Empty(await client.ListToolsAsync());
        // With no host connection, the call is expected to come back as an error result rather
        // than throw.
        Assert.True((await client.CallToolAsync("code_grep")).IsError);
        // ToMcp is checked on its own: one text plus one image should give two content blocks.
        var withImage = MileVanMcpServer.ToMcp(new HostToolResult("shot", [new HostToolImage(Convert.ToBase64String([1, 2, 3]), "image/png")], false));
        Assert.Equal(2, withImage.Content.Count);
    }
}

using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Mcp;
using ModelContextProtocol.Protocol;
using SydeTor.Agent.Catalog;
using SydeTor.Coding;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;

namespace MileVan.Tests.Hosting;

public class ExternalMcpToolCatalogTests
{
    /// <summary>A connector manager whose servers offer fixed tools; a command named "broken" fails to start.</summary>
    private sealed class Servers : IMcpConnectorManager
    {
        /// <summary>
        /// Live connections by id; Connects counts every start attempt, failed ones included.
        /// </summary>
        public readonly Dictionary<Guid, string> Open = [];
        public int Connects;
        public event EventHandler<McpConnectionChangedEventArgs>? ConnectionsChanged;

        public Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default)
        {
            Connects++;
            // The test checks only that the problem contains "could not start".
            if (options.Command == "broken") throw new IOException("could not start with token sk-123");
            var id = Guid.NewGuid();
            Open[id] = options.Name;
            return Task.FromResult(id);
        }

        public Task DisconnectAsync(Guid connectionId) { Open.Remove(connectionId); return Task.CompletedTask; }

        public Task<IReadOnlyList<Tool>> ListToolsAsync(Guid connectionId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<Tool>>([new Tool { Name = "echo", Description = "Echoes.", InputSchema = JsonDocument.Parse("{\"type\":\"object\"}").RootElement }]);

        public Task<CallToolResult> CallToolAsync(Guid connectionId, string toolName, JsonElement arguments, CancellationToken ct = default) =>
            Task.FromResult(new CallToolResult { Content = [new TextContentBlock { Text = Open[connectionId] + ":" + arguments.GetProperty("text").GetString() }] });

        /// <summary>
        /// Raises Removed without disconnecting, as a server process that exits on its own would.
        /// </summary>
        public void Stop(Guid id) => ConnectionsChanged?.Invoke(this, new(id, Open[id], McpConnectionChangeKind.Removed));
    }

    /// <summary>
    /// One external server per name and command pair.
    /// </summary>
    private static CodingOptions Options(params (string Name, string Command)[] servers)
    {
        var options = new CodingOptions();
        foreach (var (name, command) in servers)
            options.NativeAgents.ExternalMcpServers.Add(new McpServerLaunch { ServerName = name, Command = command });
        return options;
    }

    [Fact]
    public async Task Configured_servers_publish_their_tools_which_are_withdrawn_when_the_server_stops()
    {
        var servers = new Servers();
        var catalog = new CapabilityCatalog();
        using var external = new ExternalMcpToolCatalog(Microsoft.Extensions.Options.Options.Create(Options(("notes", "notes-server"))),
            servers, catalog, NullLogger<ExternalMcpToolCatalog>.Instance);

        await external.EnsurePublishedAsync();
        var tool = Assert.Single(catalog.All());
        // A published tool id is the server name, a dot, then the tool name.
        Assert.Equal("notes.echo", tool.ToolId);
        // The call reaches the connection of the owning server, whose name the fake puts in front
        // of the text.
        Assert.Equal("notes:hi", await tool.Invoke(JsonDocument.Parse("{\"text\":\"hi\"}").RootElement, default));
        await external.EnsurePublishedAsync();
        // A second call while the connection is live must not reconnect.
        Assert.Equal(1, servers.Connects);

        servers.Stop(servers.Open.Keys.Single());
        // Removal withdraws the server's tools at once and records why; the next
        // EnsurePublishedAsync reconnects and publishes them again.
        Assert.Empty(catalog.All());
        Assert.Equal("the server process stopped", external.Status().Single().Problem);
        await external.EnsurePublishedAsync();
        Assert.Equal(2, servers.Connects);
        Assert.Single(catalog.All());
    }

    [Fact]
    public async Task A_server_that_fails_to_start_is_not_retried_at_once()
    {
        var servers = new Servers();
        using var external = new ExternalMcpToolCatalog(Microsoft.Extensions.Options.Options.Create(Options(("crm", "broken"))),
            servers, new CapabilityCatalog(), NullLogger<ExternalMcpToolCatalog>.Instance);

        await external.EnsurePublishedAsync();
        await external.EnsurePublishedAsync();
        // The failed start is remembered, so an immediate second call does not try again.
        Assert.Equal(1, servers.Connects);
        Assert.Contains("could not start", external.Status().Single().Problem);
    }
}

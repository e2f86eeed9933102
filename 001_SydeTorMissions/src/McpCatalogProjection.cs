using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Mcp.Abstractions;

namespace SydeTor.Missions;

/// <summary>
/// Projects the tools of one MCP connection into a capability catalog as <c>server.tool</c>, and
/// withdraws them again. Each catalog remembers which connection published a server's tools, so a
/// stale connection cannot withdraw the tools of the one that replaced it.
/// </summary>
public static class McpCatalogProjection
{
    private static readonly ConditionalWeakTable<ICapabilityCatalog, Dictionary<string, Published>> Catalogs = new();

    /// <summary>
    /// Lists the connection's tools and registers each one; returns the registered ids. Nothing is
    /// registered when <paramref name="isCurrent"/> says the connection was replaced meanwhile.
    /// Only a trusted server's read-only tools are offered as reads; every other call is external.
    /// </summary>
    public static async Task<IReadOnlyList<string>> PublishAsync(ICapabilityCatalog catalog, IMcpConnectorManager connectors,
        Guid connectionId, string serverName, CancellationToken ct = default, bool trusted = false, Func<bool>? isCurrent = null)
    {
        var tools = await connectors.ListToolsAsync(connectionId, ct).ConfigureAwait(false);
        var table = Catalogs.GetOrCreateValue(catalog);
        lock (table)
        {
            if (isCurrent is not null && !isCurrent()) return [];
            // Tools the server no longer offers go before the new set is registered.
            if (table.TryGetValue(serverName, out var earlier))
                foreach (var id in earlier.ToolIds) catalog.Unregister(id);
            var ids = new List<string>();
            foreach (var tool in tools)
            {
                var id = serverName + "." + tool.Name;
                catalog.Register(Describe(connectors, connectionId, id, tool, trusted));
                ids.Add(id);
            }
            table[serverName] = new(connectionId, ids);
            return ids;
        }
    }

    /// <summary>
    /// Withdraws the server's tools. With <paramref name="connectionId"/>, only when that connection
    /// is the one that published them.
    /// </summary>
    public static void Unpublish(ICapabilityCatalog catalog, string serverName, Guid? connectionId = null)
    {
        var table = Catalogs.GetOrCreateValue(catalog);
        lock (table)
        {
            if (!table.TryGetValue(serverName, out var published)) return;
            if (connectionId is { } id && published.ConnectionId != id) return;
            foreach (var toolId in published.ToolIds) catalog.Unregister(toolId);
            table.Remove(serverName);
        }
    }

    private static ToolDescriptor Describe(IMcpConnectorManager connectors, Guid connectionId, string id, Tool tool, bool trusted)
    {
        var readOnly = trusted && tool.Annotations?.ReadOnlyHint == true;
        return new ToolDescriptor
        {
            ToolId = id,
            ProtocolBoundary = "mcp",
            Description = $"{tool.Description ?? tool.Title ?? tool.Name}\nInput schema: {tool.InputSchema.GetRawText()}",
            Cost = ToolCostClass.RemoteNetwork,
            SideEffect = readOnly ? ToolSideEffect.Read : ToolSideEffect.External,
            DataAccess = ToolDataAccessClass.External,
            InputType = typeof(JsonElement),
            InputSchema = tool.InputSchema,
            OutputType = typeof(string),
            Idempotent = tool.Annotations?.IdempotentHint == true,
            Tags = ["mcp", id.Split('.')[0]],
            Invoke = async (input, ct) =>
            {
                var arguments = input is JsonElement element ? element : JsonSerializer.SerializeToElement(input);
                var result = await connectors.CallToolAsync(connectionId, tool.Name, arguments, ct).ConfigureAwait(false);
                var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(static c => c.Text));
                if (result.IsError == true) throw new InvalidOperationException(text.Length > 0 ? text : $"{id} failed.");
                return text.Length > 0 ? text : result.StructuredContent?.ToString() ?? "";
            }
        };
    }

    private sealed record Published(Guid ConnectionId, IReadOnlyList<string> ToolIds);
}

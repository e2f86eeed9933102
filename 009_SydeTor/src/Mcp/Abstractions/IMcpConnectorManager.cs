using System.Text.Json;
using ModelContextProtocol.Protocol;
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Abstractions;

/// <summary>Opens, uses and closes client connections to MCP servers.</summary>
public interface IMcpConnectorManager
{
    /// <summary>Raised when a connection opens or closes.</summary>
    event EventHandler<McpConnectionChangedEventArgs>? ConnectionsChanged;

    /// <summary>Starts or reaches the server and completes the MCP handshake; returns the connection's id.</summary>
    Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default);

    /// <summary>Closes the connection; an unknown id is ignored.</summary>
    Task DisconnectAsync(Guid connectionId);

    /// <summary>The tools the server offers.</summary>
    Task<IReadOnlyList<Tool>> ListToolsAsync(Guid connectionId, CancellationToken ct = default);

    /// <summary>Calls one tool with JSON object arguments.</summary>
    Task<CallToolResult> CallToolAsync(Guid connectionId, string toolName, JsonElement arguments, CancellationToken ct = default);
}

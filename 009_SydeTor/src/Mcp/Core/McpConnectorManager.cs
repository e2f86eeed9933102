using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Client connections through the ModelContextProtocol SDK. A connection whose server ends on its
/// own (a stdio process that exits, a closed HTTP session) is dropped and announced as removed.
/// </summary>
public sealed class McpConnectorManager : IMcpConnectorManager, IAsyncDisposable
{
    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();
    private readonly ILoggerFactory? _loggerFactory;

    /// <summary>Creates a manager; the logger factory feeds the SDK's transports.</summary>
    public McpConnectorManager(ILoggerFactory? loggerFactory = null) => _loggerFactory = loggerFactory;

    /// <inheritdoc />
    public event EventHandler<McpConnectionChangedEventArgs>? ConnectionsChanged;

    /// <inheritdoc />
    public async Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default)
    {
        IClientTransport transport = options.TransportType switch
        {
            "stdio" => new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = options.Name,
                Command = options.Command ?? throw new ArgumentException("A stdio server needs a command."),
                Arguments = options.Arguments,
                EnvironmentVariables = options.EnvironmentVariables.ToDictionary(kv => kv.Key, kv => (string?)kv.Value)
            }, _loggerFactory),
            "streamable-http" => new HttpClientTransport(new HttpClientTransportOptions
            {
                Name = options.Name,
                Endpoint = new Uri(options.Url ?? throw new ArgumentException("An HTTP server needs a URL.")),
                TransportMode = HttpTransportMode.StreamableHttp,
                AdditionalHeaders = options.ApiKey is { Length: > 0 } key
                    ? new Dictionary<string, string> { ["Authorization"] = "Bearer " + key }
                    : null
            }, _loggerFactory),
            _ => throw new ArgumentException($"Unknown MCP transport '{options.TransportType}'.")
        };
        var client = await McpClient.CreateAsync(transport, loggerFactory: _loggerFactory, cancellationToken: ct).ConfigureAwait(false);
        var id = Guid.NewGuid();
        _connections[id] = new Connection(options.Name, client, options.CallTimeout);
        ConnectionsChanged?.Invoke(this, new(id, options.Name, McpConnectionChangeKind.Added));
        _ = client.Completion.ContinueWith(_ => Drop(id), TaskScheduler.Default);
        return id;
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(Guid connectionId)
    {
        if (_connections.TryRemove(connectionId, out var connection))
        {
            await connection.Client.DisposeAsync().ConfigureAwait(false);
            ConnectionsChanged?.Invoke(this, new(connectionId, connection.Name, McpConnectionChangeKind.Removed));
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Tool>> ListToolsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var tools = await Get(connectionId).Client.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
        return tools.Select(static t => t.ProtocolTool).ToList();
    }

    /// <inheritdoc />
    public async Task<CallToolResult> CallToolAsync(Guid connectionId, string toolName, JsonElement arguments, CancellationToken ct = default)
    {
        var connection = Get(connectionId);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (connection.CallTimeout is { } timeout) deadline.CancelAfter(timeout);
        var input = arguments.ValueKind == JsonValueKind.Object
            ? arguments.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone())
            : new Dictionary<string, object?>();
        return await connection.Client.CallToolAsync(toolName, input, cancellationToken: deadline.Token).ConfigureAwait(false);
    }

    /// <summary>Closes every connection.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var id in _connections.Keys.ToArray()) await DisconnectAsync(id).ConfigureAwait(false);
    }

    private Connection Get(Guid connectionId) => _connections.TryGetValue(connectionId, out var connection)
        ? connection
        : throw new InvalidOperationException("The MCP connection is closed.");

    private void Drop(Guid connectionId)
    {
        if (_connections.TryRemove(connectionId, out var connection))
            ConnectionsChanged?.Invoke(this, new(connectionId, connection.Name, McpConnectionChangeKind.Removed));
    }

    private sealed record Connection(string Name, McpClient Client, TimeSpan? CallTimeout);
}

using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace SydeTor.Mcp.Core;

/// <summary>
/// A client session with one remote streamable-HTTP MCP server that can also serve that server's
/// tools again through a local MCP server (<see cref="ServerOptions"/>).
/// </summary>
public sealed class HttpMcpRelay : IAsyncDisposable
{
    private readonly McpClient _client;
    private volatile bool _faulted;

    private HttpMcpRelay(McpClient client) => _client = client;

    /// <summary>
    /// Connects and completes the MCP handshake, sending <paramref name="bearer"/> as the
    /// Authorization header when given. An unreachable or refusing endpoint throws
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static async Task<HttpMcpRelay> ConnectAsync(Uri url, string? bearer, CancellationToken ct = default)
    {
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = url,
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = string.IsNullOrEmpty(bearer) ? null : new Dictionary<string, string> { ["Authorization"] = "Bearer " + bearer }
        });
        try
        {
            return new HttpMcpRelay(await McpClient.CreateAsync(transport, cancellationToken: ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or McpException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>True once the session ended or a request failed in transport; such a session is not reused.</summary>
    public bool TransportFaulted => _faulted || _client.Completion.IsCompleted;

    /// <summary>The remote server's tools.</summary>
    public ValueTask<ListToolsResult> ListToolsAsync(ListToolsRequestParams? request, CancellationToken ct) =>
        Track(() => _client.ListToolsAsync(request ?? new ListToolsRequestParams(), ct));

    /// <summary>Calls one remote tool.</summary>
    public ValueTask<CallToolResult> CallToolAsync(CallToolRequestParams request, CancellationToken ct) =>
        Track(() => _client.CallToolAsync(request, ct));

    /// <summary>A local server's options that list and call the remote tools under <paramref name="serverName"/>.</summary>
    public McpServerOptions ServerOptions(string serverName) => new()
    {
        ServerInfo = new Implementation { Name = serverName, Version = "1.0" },
        Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = (request, ct) => ListToolsAsync(request.Params, ct),
            CallToolHandler = (request, ct) => CallToolAsync(request.Params ?? throw new McpException("A tool call needs its parameters."), ct)
        }
    };

    /// <summary>Ends the session.</summary>
    public ValueTask DisposeAsync() => _client.DisposeAsync();

    private async ValueTask<T> Track<T>(Func<ValueTask<T>> call)
    {
        try { return await call().ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            _faulted = true;
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}

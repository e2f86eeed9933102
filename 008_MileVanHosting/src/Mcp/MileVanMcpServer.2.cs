namespace MileVan.Hosting.Mcp;

using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using SydeTor.Coding.Native;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Bridges Lanverel Code host tools to external model clients.
///
/// When the orchestrator drives an external coding CLI in print mode, its own
/// tool surface doesn't exist at that boundary; the turn arrives as plain text
/// and whatever local tools the CLI ships with answer it. This surface is the
/// fix: the client registers a stdio MCP server, and every host tool appears as
/// a native tool call. <c>milevan mcp</c> is that server; the callback it
/// dials back into the running app is described by the environment
/// <see cref="HostToolBridgeProxy"/> reads, so the server needs nothing but what
/// the client hands it.
/// </summary>
public static class MileVanMcpServer
{
    public const string ServerName = "milevan";

    /// <summary>
    /// Runs the stdio MCP server until the client disconnects. Returns the
    /// process exit code. Stdout carries server traffic only; logs go to the
    /// app's log directory.
    /// </summary>
    public static async Task<int> RunAsync(MileVanDataPaths paths, string repositoryRoot, CancellationToken ct = default)
    {
        // The file logger keeps log output off stdout, which carries only protocol traffic for the
        // client.
        using var loggers = LoggerFactory.Create(builder =>
        {
            builder.AddProvider(new FileLoggerProvider(Path.Combine(paths.LogsDirectory, "milevan-mcp.log")));
            builder.SetMinimumLevel(LogLevel.Information);
        });
        ILogger logger = loggers.CreateLogger("MileVan.Bridge");

        // A missing host connection is not fatal; the server still starts so the client can
        // connect, but it lists no tools and every call returns an error result.
        HostToolBridgeProxy? proxy = HostToolBridgeProxy.FromEnvironment();
        if (proxy is null)
        {
            logger.LogWarning("No Lanverel Code host connection in the environment; the bridge offers no tools.");
        }

        var options = ServerOptions(proxy, logger);
        var transport = new StdioServerTransport(ServerName);

        // The server is disposed after the run loop ends, whether it ended normally or by
        // cancellation.
        await using var server = McpServer.Create(transport, options);
        try
        {
            await server.RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The client closed the pipe; that is a clean exit.
        }
        // Cancellation counts as a normal exit, so the process returns zero either way.
        return 0;
    }

    /// <summary>
    /// A null proxy is allowed here and yields a server whose tool list is always empty.
    /// </summary>
    public static McpServerOptions ServerOptions(HostToolBridgeProxy? proxy, ILogger? logger = null)
    {
        return new McpServerOptions
        {
            ServerInfo = new Implementation
            {
                Name = ServerName,
                Version = typeof(MileVanMcpServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            },
            Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
            Handlers = new McpServerHandlers
            {
                ListToolsHandler = async (_, ct) => new ListToolsResult
                {
                    Tools = await ListAsync(proxy, logger, ct).ConfigureAwait(false),
                },
                CallToolHandler = async (request, ct) =>
                    await CallAsync(proxy, request.Params, ct).ConfigureAwait(false),
            },
        };
    }

    /// <summary>
    /// Listing failures of the caught kinds are logged and reported as an empty list, so the client
    /// sees no tools rather than a protocol error.
    /// </summary>
    private static async Task<IList<Tool>> ListAsync(HostToolBridgeProxy? proxy, ILogger? logger, CancellationToken ct)
    {
        if (proxy is null)
        {
            return [];
        }
        try
        {
            IReadOnlyList<HostToolManifest> manifests = await proxy.ListAsync(ct).ConfigureAwait(false);
            return manifests.Select(tool => new Tool
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = JsonSerializer.SerializeToElement(tool.InputSchema),
                Annotations = new ToolAnnotations { ReadOnlyHint = tool.ReadOnly },
            }).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or JsonException)
        {
            // Only the exception type name is logged, not its message.
            logger?.LogWarning("Could not list Lanverel Code tools ({Error}).", ex.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// A missing request is treated like a missing host connection and answered with an error
    /// result.
    /// </summary>
    private static async Task<CallToolResult> CallAsync(HostToolBridgeProxy? proxy, CallToolRequestParams? request, CancellationToken ct)
    {
        if (proxy is null || request is null)
        {
            return Text("Lanverel Code tools are available only inside a Lanverel Code session.", isError: true);
        }

        HostToolResult result;
        try
        {
            // Arguments are re-serialized into one JsonElement because the proxy takes the whole
            // argument object as a single value; absent arguments stay null.
            JsonElement? arguments = request.Arguments is null
                ? null
                : JsonSerializer.SerializeToElement(request.Arguments);
            result = await proxy.CallAsync(request.Name, arguments, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or JsonException)
        {
            // A failed call is still a tool result, so the client sees it as
            // output rather than as a protocol failure.
            return Text(ex.Message, isError: true);
        }

        return ToMcp(result);
    }

    /// <summary>
    /// Each image arrives as base64 text and is decoded into bytes here; malformed base64 throws a
    /// FormatException, which the catch in CallAsync does not cover.
    /// </summary>
    internal static CallToolResult ToMcp(HostToolResult result)
    {
        // The text block leads; each image follows as its own block.
        var content = new List<ContentBlock> { new TextContentBlock { Text = result.Text } };
        // Images are added after the text block in the order the host returned them.
        foreach (HostToolImage image in result.Images)
        {
            content.Add(ImageContentBlock.FromBytes(Convert.FromBase64String(image.Base64), image.MediaType));
        }
        return new CallToolResult { Content = content, IsError = result.IsError };
    }

    private static CallToolResult Text(string text, bool isError)
        => new() { Content = [new TextContentBlock { Text = text }], IsError = isError };
}

/*
 * Runs a Model Context Protocol server over standard input and output, with every tool coming from
 * a host connection found in the environment. RunAsync sets up file logging, builds the proxy and
 * serves until the token is cancelled. ServerOptions wires the list and call handlers to ListAsync
 * and CallAsync, which forward requests to the proxy. When no host connection exists, listing
 * returns no tools and each call returns an error result instead of throwing. ToMcp turns host
 * results into MCP content blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using SydeTor.Coding.Native;

namespace MileVan.Hosting.Mcp;

/// <summary>A small stdio MCP server exposing the ambient host's tools as proxies.</summary>
/// <remarks>
/// The server owns no service dependencies. It lists and forwards each invocation over
/// the host connection in the environment.
/// </remarks>
public static class MileVanMcpServer
{
    /// <summary>Stable name reported as the MCP server's identity.</summary>
    public const string ServerName = "milevan";

    public static async Task<int> RunAsync(
        MileVanDataPaths paths, string repositoryRoot, CancellationToken ct = default)
    {
        // The factory is disposed when RunAsync returns, which also disposes the file logger
        // provider added here.
        using var loggers = LoggerFactory.Create(b =>
        {
            b.AddProvider(new FileLoggerProvider(Path.Combine(paths.LogsDirectory, "milevan-mcp.log")));
            b.SetMinimumLevel(LogLevel.Information);
        });
        var logger = loggers.CreateLogger("MileVan.Bridge");

        var proxy = HostToolBridgeProxy.FromEnvironment();
        // The server still starts without a proxy, so a client gets an empty tool list and
        // explanatory error results instead of a failed launch.
        if (proxy is null)
            logger.LogWarning("No Lanverel Code host connection in the environment; the bridge offers no tools.");

        await using McpServer server = McpServer.Create(
            new StdioServerTransport(ServerName),
            ServerOptions(proxy, logger));
        try
        {
            await server.RunAsync(ct).ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as a normal shutdown and reports exit code 0, the same as a
            // clean finish.
            return 0;
        }
    }

    /// <summary>The MCP handlers are a pure function of the host proxy, so they are testable.</summary>
    public static McpServerOptions ServerOptions(HostToolBridgeProxy? proxy, ILogger? logger = null) => new()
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

    private static async Task<IList<Tool>> ListAsync(
        HostToolBridgeProxy? proxy, ILogger? logger, CancellationToken ct)
    {
        if (proxy is null) return [];
        try
        {
            // Each host tool maps to one MCP tool, with its input schema re-serialized to a
            // JsonElement and its read-only flag passed on as a hint.
            var tools = await proxy.ListAsync(ct).ConfigureAwait(false);
            return tools.Select(tool => new Tool
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = JsonSerializer.SerializeToElement(tool.InputSchema),
                Annotations = new ToolAnnotations { ReadOnlyHint = tool.ReadOnly },
            }).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or JsonException)
        {
            // Only the exception type name is logged. An empty list is returned so that a failing
            // host does not break the client's listing.
            logger?.LogWarning("Could not list Lanverel Code tools ({Error}).", ex.GetType().Name);
            return [];
        }
    }

    private static async Task<CallToolResult> CallAsync(
        HostToolBridgeProxy? proxy, CallToolRequestParams? request, CancellationToken ct)
    {
        if (proxy is null || request is null)
            return Text("Lanverel Code tools are available only inside a Lanverel Code session.", isError: true);
        HostToolResult result;
        try
        {
            // The request arguments are re-serialized into a single JsonElement, or passed as null
            // when the client sent none.
            JsonElement? arguments = request.Arguments is null
                ? null
                : JsonSerializer.SerializeToElement(request.Arguments);
            result = await proxy.CallAsync(request.Name, arguments, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or JsonException)
        {
            // Failures in reaching the host go back to the client as error results carrying the
            // exception message, instead of propagating out of the handler.
            return Text(ex.Message, isError: true);
        }

        return ToMcp(result);
    }

    /// <summary>Converts a host result into MCP content blocks, including images.</summary>
    internal static CallToolResult ToMcp(HostToolResult result)
    {
        // The text block always comes first, even when the text is empty. One image block follows
        // for each host image, decoded from its base64 payload.
        var content = new List<ContentBlock> { new TextContentBlock { Text = result.Text } };
        foreach (var image in result.Images)
            content.Add(ImageContentBlock.FromBytes(
                Convert.FromBase64String(image.Base64), image.MediaType));
        return new CallToolResult { Content = content, IsError = result.IsError };
    }

    private static CallToolResult Text(string text, bool isError) => new()
    {
        Content = [new TextContentBlock { Text = text }],
        IsError = isError,
    };
}

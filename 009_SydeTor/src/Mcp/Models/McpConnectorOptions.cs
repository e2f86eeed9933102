namespace SydeTor.Mcp.Models;

/// <summary>How to reach one MCP server: a stdio process or a streamable-HTTP endpoint.</summary>
public sealed class McpConnectorOptions
{
    /// <summary>The server's name; the connection is announced under it.</summary>
    public required string Name { get; init; }

    /// <summary><c>stdio</c> or <c>streamable-http</c>.</summary>
    public string TransportType { get; init; } = "stdio";

    /// <summary>The endpoint of an HTTP server.</summary>
    public string? Url { get; init; }

    /// <summary>The bearer credential sent to an HTTP server; never logged.</summary>
    public string? ApiKey { get; init; }

    /// <summary>The program of a stdio server.</summary>
    public string? Command { get; init; }

    /// <summary>The stdio program's arguments.</summary>
    public string[] Arguments { get; init; } = [];

    /// <summary>Variables added to the stdio program's environment.</summary>
    public Dictionary<string, string> EnvironmentVariables { get; init; } = new(StringComparer.Ordinal);

    /// <summary>The deadline of one tool call; null waits for the server.</summary>
    public TimeSpan? CallTimeout { get; init; }
}

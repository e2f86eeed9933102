namespace SydeTor.Mcp.ExternalClients;

/// <summary>How a client starts one stdio MCP server: the command, its arguments and extra environment variables.</summary>
public sealed record McpServerLaunchEntry(
    string Command,
    IReadOnlyList<string> Arguments,
    IReadOnlyList<KeyValuePair<string, string>> EnvironmentVariables);

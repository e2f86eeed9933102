using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>One entry of a <c>mcpServers</c> object: its name, raw properties, and the stdio launch when it has a command.</summary>
public sealed record McpServerDeclaration(string Name, JsonObject? Properties, McpServerLaunchEntry? Entry)
{
    /// <summary>True only when the property <paramref name="name"/> is the JSON value <c>true</c>.</summary>
    public bool Flag(string name)
        => Properties?[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}

/// <summary>A parsed server list, or why it is invalid.</summary>
public sealed record McpServersDocument(bool IsValid, string? Problem, IReadOnlyList<McpServerDeclaration> Servers);

/// <summary>How edited text is written: the line ending of the file being edited.</summary>
public sealed record McpServersWriteOptions(string NewLine);

/// <summary>
/// The standard client file format: a root object whose <c>mcpServers</c> object maps names to
/// <c>{ "command", "args", "env" }</c> (stdio) or <c>{ "type": "http", "url" }</c> entries. Edits keep
/// every other entry and unknown property as they were.
/// </summary>
public sealed class JsonMcpServersConfigFormat
{
    private static readonly string[] LaunchProperties = ["command", "args", "env", "type", "url", "bearerToken", "headers"];

    /// <summary>Parses <paramref name="content"/>; null or blank text is an empty, valid list.</summary>
    public static McpServersDocument ReadAll(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return new(true, null, []);
        JsonNode? root;
        try { root = JsonNode.Parse(content, documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException) { return new(false, "The MCP server list is not valid JSON.", []); }
        if (root is not JsonObject rootObject)
            return new(false, "The MCP server list must be a JSON object.", []);
        if (rootObject["mcpServers"] is null)
            return new(true, null, []);
        if (rootObject["mcpServers"] is not JsonObject servers)
            return new(false, "\"mcpServers\" must be an object.", []);
        var declarations = new List<McpServerDeclaration>();
        foreach (var (name, node) in servers)
        {
            var properties = node as JsonObject;
            declarations.Add(new(name, properties, properties is null ? null : ParseLaunch(properties)));
        }
        return new(true, null, declarations);
    }

    /// <summary>Removes the launch coordinates (command, args, env, type, url, bearer token, headers) from an entry.</summary>
    public static void ClearLaunchCoordinates(JsonObject entry)
    {
        foreach (var property in LaunchProperties)
            entry.Remove(property);
    }

    /// <summary>Adds or replaces the stdio launch of <paramref name="name"/>; other properties of the entry stay.</summary>
    public McpClientConfigEdit Upsert(string? content, string name, McpServerLaunchEntry launch, McpServersWriteOptions options)
    {
        if (!TryOpen(content, out var root, out var problem))
            return McpClientConfigEdit.Refused(problem!);
        var servers = Servers(root);
        var entry = servers[name]?.DeepClone() as JsonObject ?? [];
        ClearLaunchCoordinates(entry);
        entry["command"] = launch.Command;
        if (launch.Arguments.Count > 0)
            entry["args"] = new JsonArray([.. launch.Arguments.Select(a => (JsonNode?)JsonValue.Create(a))]);
        if (launch.EnvironmentVariables.Count > 0)
        {
            var env = new JsonObject();
            foreach (var (key, value) in launch.EnvironmentVariables)
                env[key] = value;
            entry["env"] = env;
        }
        servers[name] = entry;
        return Write(content, root, options);
    }

    /// <summary>Removes <paramref name="name"/>; a name that is not there leaves the file unchanged.</summary>
    public McpClientConfigEdit Remove(string? content, string name, McpServersWriteOptions options)
    {
        if (!TryOpen(content, out var root, out var problem))
            return McpClientConfigEdit.Refused(problem!);
        if (root["mcpServers"] is not JsonObject servers || !servers.Remove(name))
            return McpClientConfigEdit.Unchanged();
        return Write(content, root, options);
    }

    private static McpServerLaunchEntry? ParseLaunch(JsonObject properties)
    {
        if (properties["command"] is not JsonValue commandValue || !commandValue.TryGetValue<string>(out var command) || string.IsNullOrWhiteSpace(command))
            return null;
        var arguments = new List<string>();
        if (properties["args"] is JsonArray args)
        {
            foreach (var arg in args)
            {
                if (arg is not JsonValue value || !value.TryGetValue<string>(out var text))
                    return null;
                arguments.Add(text);
            }
        }
        var environment = new List<KeyValuePair<string, string>>();
        if (properties["env"] is JsonObject env)
        {
            foreach (var (key, node) in env)
            {
                if (node is not JsonValue value || !value.TryGetValue<string>(out var text))
                    return null;
                environment.Add(new(key, text));
            }
        }
        return new(command, arguments, environment);
    }

    private static bool TryOpen(string? content, out JsonObject root, out string? problem)
    {
        root = [];
        problem = null;
        if (string.IsNullOrWhiteSpace(content))
            return true;
        var document = ReadAll(content);
        if (!document.IsValid)
        {
            problem = document.Problem;
            return false;
        }
        root = (JsonObject)JsonNode.Parse(content, documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        return true;
    }

    private static JsonObject Servers(JsonObject root)
    {
        if (root["mcpServers"] is JsonObject servers)
            return servers;
        servers = [];
        root["mcpServers"] = servers;
        return servers;
    }

    private static McpClientConfigEdit Write(string? content, JsonObject root, McpServersWriteOptions options)
    {
        var json = new JsonSerializerOptions
        {
            WriteIndented = true,
            NewLine = options.NewLine == "\r\n" ? "\r\n" : "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        var next = root.ToJsonString(json) + json.NewLine;
        return next == content ? McpClientConfigEdit.Unchanged() : McpClientConfigEdit.Changed(next);
    }
}

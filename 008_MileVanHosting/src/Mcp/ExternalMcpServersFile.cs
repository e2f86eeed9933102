using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Coding;
using SydeTor.Mcp.ExternalClients;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// One configured external MCP server. A stdio server carries its launch entry;
/// <c>trusted</c> and <c>required</c> are optional flags stored in the same entry.
/// </summary>
public sealed record ExternalMcpServer(
    string Name,
    McpServerLaunchEntry Launch,
    bool Trusted = false,
    bool Required = false)
{
    // The flags are stored in the same server entry as the launch coordinates.
    public const string TrustedProperty = "trusted";
    public const string RequiredProperty = "required";
    /// <summary>
    /// A hosted HTTP server: its address and an optional bearer-token reference,
    /// never a raw token. <see cref="Launch"/> is null for this variant.
    /// </summary>
    public string? Url { get; init; }
    public string? BearerTokenReference { get; init; }

    /// <summary>The launch coordinates for a turn, for either stdio or HTTP servers.</summary>
    public McpServerLaunch ToLaunch() => new()
    {
        ServerName = Name,
        Command = Launch?.Command,
        Url = Url,
        BearerTokenReference = BearerTokenReference,
        Arguments = [.. Launch?.Arguments ?? []],
        Environment = Launch is null ? [] : new(Launch.EnvironmentVariables, StringComparer.OrdinalIgnoreCase),
        Trusted = Trusted,
        Required = Required,
    };
}

/// <summary>
/// The configured external MCP servers together with the problems found while reading them.
/// </summary>
public sealed record ExternalMcpServersSnapshot(
    IReadOnlyList<ExternalMcpServer> Servers,
    IReadOnlyList<string> Problems)
{
    public static ExternalMcpServersSnapshot Empty { get; } = new(Array.Empty<ExternalMcpServer>(), Array.Empty<string>());
}

/// <summary>
/// Reads and writes the external MCP server list, a standard client file with a root
/// <c>mcpServers</c> object, through the client config file store.
/// </summary>
public sealed partial class ExternalMcpServersFile
{
    private readonly MileVanDataPaths _paths;
    private readonly McpClientConfigFileStore _store = new("milevan");
    private readonly JsonMcpServersConfigFormat _format = new();
    public ExternalMcpServersFile(MileVanDataPaths paths) => this._paths = paths;
    public string Path => this._paths.McpServersPath;

    /// <summary>
    /// Writes one <c>type = "http"</c> entry with an optional bearer-token reference.
    /// An existing entry of the same name is replaced by the HTTP shape.
    /// <c>null</c> means saved; otherwise a message safe to show as-is.
    /// </summary>
    public string? UpsertHttp(
        string name,
        string url,
        string? bearerTokenReference = null,
        bool trusted = false,
        bool required = false)
    {
        if (!IsValidName(name) || string.Equals(name, "milevan", StringComparison.OrdinalIgnoreCase))
            return "Use a valid server name other than the reserved credential bridge name.";
        var problem = McpHttpLaunch.ValidationProblem(new McpServerLaunch { Url = url, BearerTokenReference = bearerTokenReference });
        if (problem is not null)
            return problem;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.Path)!);
        var result = this._store.Update(Path, snapshot =>
        {
            var parsed = JsonMcpServersConfigFormat.ReadAll(snapshot.Content);
            if (!parsed.IsValid)
                return McpClientConfigEdit.Refused(parsed.Problem ?? "The server list is invalid.");
            // ReadAll only validates; the file is parsed again as a raw tree so unknown properties
            // of this and other entries survive the rewrite. A missing file parses as an empty
            // object.
            if (JsonNode.Parse(snapshot.Content ?? "{}") is not JsonObject root)
                return McpClientConfigEdit.Refused("The server list must be an object.");
            var servers = root["mcpServers"] as JsonObject ?? [];
            // A freshly created servers object has no parent until it is attached to the root, so
            // this only runs when the file had no mcpServers object.
            if (servers.Parent is null)
                root["mcpServers"] = servers;
            // Starts from a copy of any existing entry so extra keys survive, then strips launch
            // coordinates and both flags so no stdio command or stale flag lingers beside the HTTP
            // shape.
            var entry = servers[name]?.DeepClone() as JsonObject ?? [];
            JsonMcpServersConfigFormat.ClearLaunchCoordinates(entry);
            entry.Remove(ExternalMcpServer.TrustedProperty);
            entry.Remove(ExternalMcpServer.RequiredProperty);
            entry["type"] = "http";
            entry["url"] = url;
            // A null reference leaves no bearerToken key; any earlier value was already cleared
            // with the launch coordinates.
            if (bearerTokenReference is not null)
                entry["bearerToken"] = bearerTokenReference;
            // Flags are written only when true, so false and absent read the same and the entry
            // stays minimal.
            if (trusted) entry[ExternalMcpServer.TrustedProperty] = true;
            if (required) entry[ExternalMcpServer.RequiredProperty] = true;
            servers[name] = entry;
            var next = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + snapshot.NewLine;
            // Comparing the whole text turns a repeat of the same save into Unchanged, which
            // callers treat as success.
            return next == snapshot.Content ? McpClientConfigEdit.Unchanged() : McpClientConfigEdit.Changed(next);
        });
        return result.Outcome is McpClientConfigWriteOutcome.Written or McpClientConfigWriteOutcome.Unchanged
            ? null
            : result.Problem ?? "The HTTP server could not be saved.";
    }

    /// <summary>Read the configured servers and list-wide problems without throwing.</summary>
    public ExternalMcpServersSnapshot Read()
    {
        if (!File.Exists(this.Path))
            return ExternalMcpServersSnapshot.Empty;
        var file = this._store.Read(this.Path);
        if (file.Problem is not null)
            return new([], [file.Problem]);
        var document = JsonMcpServersConfigFormat.ReadAll(file.Content);
        if (!document.IsValid)
            return new([], [document.Problem ?? "The MCP server list could not be read."]);
        var servers = new List<ExternalMcpServer>();
        var problems = new List<string>();
        foreach (var declared in document.Servers)
        {
            if (!IsValidName(declared.Name))
            {
                problems.Add($"\"{declared.Name}\" was skipped: server names may contain only letters, digits, '_' and '-'.");
                continue;
            }
            // The reserved name is compared ignoring case, so "MileVan" is skipped too.
            if (string.Equals(declared.Name, "milevan", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add($"\"{declared.Name}\" was skipped: that name is reserved for Lanverel Code's own credential bridge.");
                continue;
            }
            // An entry with a url is read as HTTP even when a stdio entry could also be parsed
            // from it; having both url and command is refused rather than guessed.
            if (declared.Properties?["url"] is not null)
            {
                if (declared.Properties.ContainsKey("command"))
                {
                    problems.Add($"\"{declared.Name}\" was skipped: choose an HTTP endpoint or a stdio command.");
                    continue;
                }
                var launch = new McpServerLaunch
                {
                    Url = declared.Properties["url"]?.ToString(),
                    Command = declared.Entry?.Command,
                    BearerTokenReference = declared.Properties["bearerToken"]?.ToString(),
                };
                var problem = McpHttpLaunch.ValidationProblem(launch);
                if (problem is not null)
                    problems.Add($"\"{declared.Name}\" was skipped: {problem}");
                else
                    servers.Add(new(declared.Name, null!, declared.Flag(ExternalMcpServer.TrustedProperty), declared.Flag(ExternalMcpServer.RequiredProperty))
                    {
                        Url = launch.Url,
                        BearerTokenReference = launch.BearerTokenReference,
                    });
                continue;
            }
            // An entry with neither a url nor a parseable stdio launch is reported, not dropped
            // silently.
            if (declared.Entry is null)
            {
                problems.Add($"\"{declared.Name}\" was skipped: use a stdio command or an HTTP endpoint.");
                continue;
            }
            servers.Add(new(
                declared.Name,
                declared.Entry,
                declared.Flag(ExternalMcpServer.TrustedProperty),
                declared.Flag(ExternalMcpServer.RequiredProperty)));
        }
        return new(servers, problems);
    }

    /// <summary>
    /// Add or replace one server, keeping every other entry untouched, then set its
    /// trusted and required flags. `null` means saved; otherwise a message safe to show as-is.
    /// </summary>
    public string? Upsert(string name, McpServerLaunchEntry launch, bool trusted, bool required)
    {
        // The launch is saved first and the flags in a second update; if the second fails, the
        // launch stays written with its previous flags.
        var error = this.Upsert(name, launch);
        if (error is not null)
            return error;
        var result = this._store.Update(Path, snapshot => SetFlags(snapshot, name, trusted, required));
        return result.Outcome is McpClientConfigWriteOutcome.Written or McpClientConfigWriteOutcome.Unchanged
            ? null
            : result.Problem ?? "The MCP server list could not be saved.";
    }

    // Both flags are set in one mutation of the parsed file so they are saved together.
    private static McpClientConfigEdit SetFlags(McpClientConfigSnapshot snapshot, string name, bool trusted, bool required)
    {
        // Upsert has just written the file, so a missing file here means it was removed in
        // between.
        if (snapshot.Content is null)
            return McpClientConfigEdit.Refused("The MCP server list disappeared while it was being saved.");
        JsonObject? root;
        try { root = JsonNode.Parse(snapshot.Content) as JsonObject; }
        catch (JsonException) { return McpClientConfigEdit.Refused("The MCP server list is not valid JSON."); }
        // Refuses rather than creating the entry, since flags without launch coordinates would
        // make an entry Read skips.
        if (root?["mcpServers"]?[name] is not JsonObject entry)
            return McpClientConfigEdit.Refused($"\"{name}\" is not in the MCP server list.");
        // Compares only this entry's text so an edit that changes no flag leaves the file
        // untouched.
        var before = entry.ToJsonString();
        void Set(JsonObject server, string key, bool value)
        {
            if (value)
                server[key] = true;
            else
                server.Remove(key);
        }
        Set(entry, ExternalMcpServer.TrustedProperty, trusted);
        Set(entry, ExternalMcpServer.RequiredProperty, required);
        if (entry.ToJsonString() == before)
            return McpClientConfigEdit.Unchanged();
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            NewLine = snapshot.NewLine == "\r\n" ? "\r\n" : "\n",
            // Keep non-ASCII characters unescaped so a flag toggle does not rewrite
            // the text of unrelated entries.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        // The file keeps a trailing newline in the same style as its other lines.
        return McpClientConfigEdit.Changed(root.ToJsonString(options) + options.NewLine);
    }

    /// <summary>Add or replace one server, keeping every other entry untouched.</summary>
    public string? Upsert(string name, McpServerLaunchEntry launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        // The reserved-name check is kept apart from the name check here so each case gets its own
        // message.
        if (!IsValidName(name))
            return "Use a name made of letters, digits, '_' and '-'.";
        if (string.Equals(name, "milevan", StringComparison.OrdinalIgnoreCase))
            return $"\"{name}\" is reserved for Lanverel Code's own credential bridge.";
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.Path)!);
        var result = this._store.Update(Path, snapshot => this._format.Upsert(snapshot.Content, name, launch, new(snapshot.NewLine)));
        return result.Outcome is McpClientConfigWriteOutcome.Written or McpClientConfigWriteOutcome.Unchanged
            ? null
            : result.Problem ?? "The MCP server list could not be saved.";
    }

    /// <summary>Remove a server. A missing file is not an error.</summary>
    public string? Remove(string name)
    {
        // A missing file has nothing to remove and is reported as success without creating it.
        if (!File.Exists(this.Path))
            return null;
        // The file may vanish between the existence check and the update, so the snapshot is
        // checked again.
        var result = this._store.Update(Path, snapshot => snapshot.Exists ? this._format.Remove(snapshot.Content, name, new(snapshot.NewLine)) : McpClientConfigEdit.Unchanged());
        return result.Outcome is McpClientConfigWriteOutcome.Written or McpClientConfigWriteOutcome.Unchanged ? null : result.Problem ?? "The MCP server list could not be saved.";
    }

    /// <summary>An MCP server name: up to 32 ASCII letters, digits, '-' and '_'.</summary>
    public static bool IsValidName(string name)
        => !string.IsNullOrWhiteSpace(name)
            && name.Length <= 32
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
}

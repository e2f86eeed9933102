using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Mcp.ExternalClients;
using SydeTor.Secrets;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// Writes that are tied to the entry as it was read: each takes the entry's snapshot (its JSON
/// text, null when absent) and is refused when the entry changed since.
/// </summary>
public sealed partial class ExternalMcpServersFile
{
    private const string ChangedProblem = "The connection changed meanwhile. Its settings and credential were kept.";

    /// <summary>The entry of <paramref name="name"/> (any casing) and its snapshot.</summary>
    public (ExternalMcpServer? Entry, string? Snapshot) ReadEntryForUpdate(string name)
    {
        var entry = Read().Servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return (entry, entry is null ? null : Snapshot(_store.Read(Path).Content, entry.Name));
    }

    /// <summary>
    /// <see cref="UpsertHttp(string, string, string?, bool, bool)"/>, when <paramref name="checkSnapshot"/>
    /// only while the entry still reads as <paramref name="expectedSnapshot"/>.
    /// </summary>
    public string? UpsertHttp(string name, string url, string? bearerTokenReference, bool trusted, bool required,
        bool checkSnapshot, string? expectedSnapshot)
    {
        if (checkSnapshot && ReadEntryForUpdate(name).Snapshot != expectedSnapshot) return ChangedProblem;
        return UpsertHttp(name, url, bearerTokenReference, trusted, required);
    }

    /// <summary>
    /// Removes the entry while it still reads as <paramref name="expectedSnapshot"/>. With
    /// <paramref name="retireManagedCredential"/>, an app-managed credential (<c>app-…</c>) that the
    /// entry named is retired from the list: no other entry keeps referring to it.
    /// </summary>
    public string? Remove(string name, bool retireManagedCredential, string? expectedSnapshot)
    {
        if (!File.Exists(Path)) return expectedSnapshot is null ? null : ChangedProblem;
        var result = _store.Update(Path, snapshot =>
        {
            if (Snapshot(snapshot.Content, name) != expectedSnapshot) return McpClientConfigEdit.Refused(ChangedProblem);
            if (expectedSnapshot is null) return McpClientConfigEdit.Unchanged();
            var root = JsonNode.Parse(snapshot.Content!)!.AsObject();
            var servers = root["mcpServers"]!.AsObject();
            var removed = servers[name]?["bearerToken"]?.GetValue<string>();
            servers.Remove(name);
            if (retireManagedCredential && SecretReference.Names(removed).FirstOrDefault() is { } secret && secret.StartsWith("app-", StringComparison.Ordinal))
                foreach (var other in servers.Select(kv => kv.Value).OfType<JsonObject>()
                             .Where(o => SecretReference.Names(o["bearerToken"]?.GetValue<string>()).Contains(secret)).ToList())
                    other.Remove("bearerToken");
            return McpClientConfigEdit.Changed(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + snapshot.NewLine);
        });
        return result.Outcome is McpClientConfigWriteOutcome.Written or McpClientConfigWriteOutcome.Unchanged
            ? null
            : result.Problem ?? "The MCP server list could not be saved.";
    }

    private static string? Snapshot(string? content, string name)
    {
        try
        {
            return content is null ? null : JsonNode.Parse(content)?["mcpServers"]?[name]?.ToJsonString();
        }
        catch (JsonException) { return null; }
    }
}

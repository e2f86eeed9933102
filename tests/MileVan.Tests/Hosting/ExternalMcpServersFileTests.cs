using MileVan.Hosting.Mcp;
using SydeTor.Mcp.ExternalClients;

namespace MileVan.Tests.Hosting;

public sealed class ExternalMcpServersFileTests
{
    [Fact]
    public void Saved_servers_read_back_with_their_flags_and_unknown_properties_survive()
    {
        using var profile = new TempProfile();
        var file = new ExternalMcpServersFile(profile.Paths);
        var launch = new McpServerLaunchEntry("npx", ["-y", "server-files"], [new("ROOT", "/tmp")]);

        // Upsert and UpsertHttp return null on success and an error otherwise.
        Assert.Null(file.Upsert("files", launch, trusted: true, required: false));
        Assert.Null(file.UpsertHttp("docs", "https://mcp.example.org/mcp", "DOCS_TOKEN"));
        // Adds a property the file format does not define, to check that a later upsert writes it
        // back.
        File.WriteAllText(file.Path, File.ReadAllText(file.Path).Replace("\"trusted\": true", "\"trusted\": true, \"note\": \"kept\""));
        Assert.Null(file.Upsert("files", launch with { Command = "node" }, trusted: true, required: true));

        var snapshot = file.Read();
        Assert.Empty(snapshot.Problems);
        var files = snapshot.Servers.Single(s => s.Name == "files").ToLaunch();
        // "root" finds the variable saved as "ROOT", so environment lookups ignore case.
        Assert.Equal(("node", true, true, "/tmp"), (files.Command, files.Trusted, files.Required, files.Environment["root"]));
        Assert.Equal(["-y", "server-files"], files.Arguments);
        Assert.Equal(("https://mcp.example.org/mcp", "DOCS_TOKEN"), (snapshot.Servers.Single(s => s.Name == "docs").Url, snapshot.Servers.Single(s => s.Name == "docs").BearerTokenReference));
        Assert.Contains("\"note\": \"kept\"", File.ReadAllText(file.Path));

        Assert.Null(file.Remove("docs"));
        Assert.Equal(["files"], file.Read().Servers.Select(s => s.Name));
    }

    [Fact]
    public void Reserved_names_plain_http_and_broken_entries_are_refused_or_reported()
    {
        using var profile = new TempProfile();
        var file = new ExternalMcpServersFile(profile.Paths);
        // "MileVan" is a reserved name and a plain http URL is refused; neither refused call
        // creates the file.
        Assert.NotNull(file.Upsert("MileVan", new McpServerLaunchEntry("x", [], [])));
        Assert.NotNull(file.UpsertHttp("remote", "http://mcp.example.org/mcp"));
        Assert.False(File.Exists(file.Path));

        Directory.CreateDirectory(profile.Paths.RootDirectory);
        // Only "ok" is valid: a name with a space, both command and url, and neither one give
        // three problems.
        File.WriteAllText(file.Path, """{ "mcpServers": { "ok": { "command": "run" }, "bad name": { "command": "x" }, "both": { "command": "x", "url": "https://a.example/" }, "empty": {} } }""");
        var snapshot = file.Read();
        Assert.Equal(["ok"], snapshot.Servers.Select(s => s.Name));
        Assert.Equal(3, snapshot.Problems.Count);

        File.WriteAllText(file.Path, "{ not json");
        // An unparseable file gives one problem, and upserts are then refused instead of replacing
        // it.
        Assert.Single(file.Read().Problems);
        Assert.NotNull(file.Upsert("ok", new McpServerLaunchEntry("run", [], [])));
    }
}

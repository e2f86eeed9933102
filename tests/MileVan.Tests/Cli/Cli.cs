extern alias milevan;

using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MileVan.Hosting;
using MileVan.Tests.Coding;
using Ollama.Stub;

namespace MileVan.Tests.Cli;

/// <summary>The stand-in's models (with the chat requests they get), a fresh profile and a scratch repository (hello.txt
/// committed on main), named to Program.Main and the desktop app through the environment.</summary>
internal sealed class Cli : IAsyncDisposable
{
    private readonly WebApplication _ollama;
    private readonly Stack<(string Name, string? Value)> _environment = new();

    private Cli(WebApplication ollama, string home, string repo)
    {
        (_ollama, Paths, Repo) = (ollama, new MileVanDataPaths(home), repo);
        Sessions = new WorkspaceSessionCatalog(Paths);
    }

    public MileVanDataPaths Paths { get; }

    public WorkspaceSessionCatalog Sessions { get; }

    public string Repo { get; }

    /// <summary>The chat requests' bodies the stand-in got, in order.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>The stand-in's address, ending in a slash.</summary>
    public string Address => _ollama.Urls.Single() + "/";

    public static async Task<Cli> StartAsync(params string[] models)
    {
        var ollama = StubServer.Build(new Uri("http://127.0.0.1:0"), models.Length > 0 ? models : ["stub-model"]);
        var home = Directory.CreateTempSubdirectory("milevan-home-").FullName;
        var repo = Directory.CreateTempSubdirectory("milevan-repo-").FullName;
        var cli = new Cli(ollama, home, repo);
        ollama.Use(async (HttpContext context, RequestDelegate next) =>
        {
            if (context.Request.Path.Value?.EndsWith("/chat", StringComparison.Ordinal) == true
                || context.Request.Path.Value?.EndsWith("/completions", StringComparison.Ordinal) == true)
            {
                context.Request.EnableBuffering();
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
                var body = await reader.ReadToEndAsync();
                lock (cli.Requests) cli.Requests.Add(body);
                context.Request.Body.Position = 0;
            }
            await next(context);
        });
        await ollama.StartAsync();
        TaskWorktreesTests.Git(repo, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(repo, "hello.txt"), "hello\n");
        TaskWorktreesTests.Git(repo, "add", ".");
        TaskWorktreesTests.Git(repo, "-c", "user.email=t@example.invalid", "-c", "user.name=t", "commit", "-q", "-m", "first");
        cli.Set("MILEVAN_HOME", home);
        cli.Set("MILEVAN_LlmProviders__Ollama__Endpoint", ollama.Urls.Single());
        return cli;
    }

    /// <summary>Sets the environment variable <paramref name="name"/> until this is disposed, which restores it.</summary>
    public void Set(string name, string? value)
    {
        _environment.Push((name, Environment.GetEnvironmentVariable(name)));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>The Codex stand-in (built beside the tests) first on PATH, with a fresh CODEX_HOME.</summary>
    public void UseCodex()
    {
        Set("CODEX_HOME", Directory.CreateTempSubdirectory("codex-home-").FullName);
        Set("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The Lanverel stand-in over an empty mailbox, started and connected as the profile's HTTP MCP server
    /// lanverel (mcp-servers.json, as Settings saves it).</summary>
    public async Task<WebApplication> ConnectLanverelAsync()
    {
        var lanverel = Lanverel.Stub.StubServer.Build(new Uri("http://127.0.0.1:0"),
            new Lanverel.Stub.Mailbox(Directory.CreateTempSubdirectory("mailbox-").FullName, "work"));
        await lanverel.StartAsync();
        File.WriteAllText(Paths.McpServersPath, $$"""{"mcpServers": {"lanverel": {"type": "http", "url": "{{lanverel.Urls.Single()}}/mcp"} } }""");
        return lanverel;
    }

    /// <summary>Program.Main in the repository with <paramref name="input"/> as standard input: its exit code and its
    /// standard output and error together.</summary>
    public Task<(int Exit, string Output)> MainAsync(string input, params string[] args) => MainAsync(new StringReader(input), args);

    public async Task<(int Exit, string Output)> MainAsync(TextReader input, params string[] args)
    {
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var output = new StringWriter();
        var both = TextWriter.Synchronized(output);
        Console.SetOut(both);
        Console.SetError(both);
        Console.SetIn(input);
        try
        {
            return (await milevan::Program.Main(args.Contains("--repo") ? args : ["--repo", Repo, .. args]), output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }
    }

    public async ValueTask DisposeAsync()
    {
        while (_environment.TryPop(out var variable)) Environment.SetEnvironmentVariable(variable.Name, variable.Value);
        await _ollama.DisposeAsync();
    }
}

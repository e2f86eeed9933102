// Stand-in for the Codex CLI (`codex`, OpenAI's coding agent; npm serves it as @openai/codex, but it needs its maker's
// sign-in). It speaks the part of the CLI that MileVan's native Codex lane (CodexNativeLaneRunner) drives:
// `codex exec --help`, `codex --version`, and `codex exec --json [options] [resume <thread>] -`, which reads the prompt
// from stdin and writes Codex's JSON events (thread.started, turn.started, item.started/item.completed,
// turn.completed) on stdout; and the form the tool-loop provider (SubscriptionCliProvider) calls,
// `codex exec --skip-git-repo-check [-m model] -`, which writes the final answer as plain text, or, when the prompt's
// last user message names a tool the prompt lists followed by a JSON object, a line `TOOL_CALL {"name":..,"arguments":..}`
// (see PlainPrompt.cs). It runs no model: the Ollama stand-in's StubModel computes the answer from the prompt.
// The MCP servers given as `-c mcp_servers.<name>.command/args/env=...` are started as configured, with only the
// environment Codex hands a server (a few basic variables and the configured env), those given as `.url=...` (with
// `.bearer_token_env_var`) are connected over streamable HTTP, and their tools are offered: when
// the prompt names one followed by a JSON object, the tool is called over MCP and the answer quotes its result;
// otherwise the answer restates the prompt. Threads are kept in $CODEX_HOME/sessions (default ~/.codex), so
// `resume <thread>` continues one. See README "Stand-ins".
using System.Text.Json;
using System.Text.Json.Nodes;
using Codex.Stub;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Ollama.Stub;

if (args is ["--version"])
{
    Console.WriteLine("codex-cli 0.0.0-stand-in");
    return 0;
}
if (args is not ["exec", ..])
{
    Console.Error.WriteLine("This Codex stand-in speaks only `codex exec` (see `codex exec --help`) and `codex --version`.");
    return 2;
}
if (args.Contains("--help"))
{
    Console.WriteLine(ExecOptions.Help);
    return 0;
}

ExecOptions exec;
try
{
    exec = ExecOptions.Parse(args[1..]);
}
catch (ArgumentException e)
{
    Console.Error.WriteLine("error: " + e.Message);
    return 2;
}
if (exec.Directory is not null)
    Directory.SetCurrentDirectory(exec.Directory);

var prompt = exec.Prompt == "-" ? await Console.In.ReadToEndAsync() : exec.Prompt;
if (!exec.Json)
{
    var (said, listed) = PlainPrompt.Read(prompt);
    var reply = StubModel.Answer(said, listed);
    Console.WriteLine(reply.ToolName is { } name
        ? "TOOL_CALL " + new JsonObject { ["name"] = name, ["arguments"] = reply.Arguments }.ToJsonString()
        : reply.Text);
    return 0;
}
var home = Environment.GetEnvironmentVariable("CODEX_HOME")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var threadId = exec.Resume ?? Guid.NewGuid().ToString();
var threadFile = Path.Combine(home, "sessions", threadId + ".jsonl");
if (exec.Resume is not null && !File.Exists(threadFile))
{
    Console.Error.WriteLine($"No saved session found with ID {exec.Resume}.");
    return 1;
}
var messages = new JsonArray([.. (exec.Resume is null ? [] : File.ReadAllLines(threadFile)).Select(line => JsonNode.Parse(line))]);
messages.Add(new JsonObject { ["role"] = "user", ["content"] = prompt });

Emit(new JsonObject { ["type"] = "thread.started", ["thread_id"] = threadId });
Emit(new JsonObject { ["type"] = "turn.started" });

// Every configured server is started, as Codex starts them; one that fails is reported on stderr and left out.
var servers = new List<(string Name, McpClient Client, IList<McpClientTool> Tools)>();
try
{
    foreach (var (name, server) in exec.McpServers)
    {
        try
        {
            var environment = StdioClientTransportOptions.GetDefaultEnvironmentVariables();
            foreach (var (key, value) in server["env"] as JsonObject ?? [])
                environment[key] = (string?)value;
            var bearer = (string?)server["bearer_token_env_var"] is { } variable ? Environment.GetEnvironmentVariable(variable) : null;
            var client = await McpClient.CreateAsync((string?)server["url"] is { } url
                ? new HttpClientTransport(new HttpClientTransportOptions
                {
                    Name = name,
                    Endpoint = new Uri(url),
                    AdditionalHeaders = bearer is null ? null : new Dictionary<string, string> { ["Authorization"] = "Bearer " + bearer },
                })
                : new StdioClientTransport(new StdioClientTransportOptions
                {
                    Name = name,
                    Command = (string?)server["command"] ?? throw new ArgumentException($"mcp_servers.{name} has no command or url."),
                    Arguments = [.. (server["args"] as JsonArray ?? []).Select(a => (string)a!)],
                    InheritEnvironmentVariables = false,
                    EnvironmentVariables = environment,
                }));
            servers.Add((name, client, await client.ListToolsAsync()));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.Error.WriteLine($"ERROR: MCP client for `{name}` failed to start: {e.Message}");
        }
    }

    var tools = new JsonArray([.. servers.SelectMany(s => s.Tools).Select(t => new JsonObject { ["name"] = t.Name })]);
    var answer = StubModel.Answer(messages, tools);
    var (promptTokens, outputTokens) = (answer.PromptTokens, answer.OutputTokens);
    var items = 0;
    if (answer.ToolName is { } toolName)
    {
        var (serverName, client, _) = servers.First(s => s.Tools.Any(t => t.Name == toolName));
        var item = new JsonObject
        {
            ["id"] = $"item_{items++}",
            ["type"] = "mcp_tool_call",
            ["server"] = serverName,
            ["tool"] = toolName,
            ["arguments"] = answer.Arguments!.DeepClone(),
            ["result"] = null,
            ["error"] = null,
            ["status"] = "in_progress",
        };
        Emit(new JsonObject { ["type"] = "item.started", ["item"] = item.DeepClone() });
        string text;
        try
        {
            var result = await client.CallToolAsync(toolName,
                answer.Arguments!.ToDictionary(p => p.Key, p => (object?)JsonSerializer.SerializeToElement(p.Value)));
            item["result"] = new JsonObject { ["content"] = JsonSerializer.SerializeToNode(result.Content, McpJsonUtilities.DefaultOptions) };
            item["status"] = result.IsError == true ? "failed" : "completed";
            text = string.Concat(result.Content.OfType<TextContentBlock>().Select(b => b.Text));
        }
        catch (McpException e)
        {
            item["error"] = new JsonObject { ["message"] = e.Message };
            item["status"] = "failed";
            text = e.Message;
        }
        Emit(new JsonObject { ["type"] = "item.completed", ["item"] = item });
        messages.Add(new JsonObject { ["role"] = "tool", ["content"] = text });
        answer = StubModel.Answer(messages, tools);
        (promptTokens, outputTokens) = (promptTokens + answer.PromptTokens, outputTokens + answer.OutputTokens);
    }

    Emit(new JsonObject
    {
        ["type"] = "item.completed",
        ["item"] = new JsonObject { ["id"] = $"item_{items}", ["type"] = "agent_message", ["text"] = answer.Text },
    });
    Emit(new JsonObject
    {
        ["type"] = "turn.completed",
        ["usage"] = new JsonObject { ["input_tokens"] = promptTokens, ["cached_input_tokens"] = 0, ["output_tokens"] = outputTokens },
    });
    Directory.CreateDirectory(Path.GetDirectoryName(threadFile)!);
    File.AppendAllLines(threadFile, [
        new JsonObject { ["role"] = "user", ["content"] = prompt }.ToJsonString(),
        new JsonObject { ["role"] = "assistant", ["content"] = answer.Text }.ToJsonString()]);
    return 0;
}
finally
{
    foreach (var server in servers)
        await server.Client.DisposeAsync();
}

static void Emit(JsonObject evt) => Console.WriteLine(evt.ToJsonString());

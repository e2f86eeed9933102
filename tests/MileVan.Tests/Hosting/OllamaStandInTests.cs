/*
 * Runs the project's Ollama setup client, lane source and provider against a StubServer on a free
 * local port. Pulling coder reports progress that ends in success, after which the lane source
 * lists the server's own model and then the pulled one. The provider then goes through two rounds
 * of tool use. The first request should yield a read_file call. The second carries that call and
 * its result and should give text that quotes the result.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MileVan.Hosting;
using MileVan.Tests.LlmRouting;
using Ollama.Stub;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Tests.Hosting;

/// <summary>The project's Ollama clients (setup client, lane source, provider) against the stubs/ollama stand-in.</summary>
public sealed class OllamaStandInTests
{
    [Fact]
    public async Task A_pulled_model_becomes_a_lane_and_a_chat_with_tools_gets_the_named_call_then_quotes_its_result()
    {
        // Port 0 lets the server choose a free port. The bound address is read from Urls once the
        // server has started.
        await using var app = StubServer.Build(new Uri("http://127.0.0.1:0"), ["stub-model"]);
        await app.StartAsync();
        var endpoint = app.Urls.Single();
        using var profile = new TempProfile();
        var setup = new OllamaSetupClient();

        var progress = new List<OllamaPullProgress>();
        await foreach (var line in setup.PullAsync(endpoint, "coder")) progress.Add(line);
        Assert.Equal("success", progress[^1].Status);
        // At least one progress line must show a finished download, where Completed equals a
        // positive Total.
        Assert.Contains(progress, p => p.Total > 0 && p.Completed == p.Total);
        var source = new OllamaCodingLaneSource(Options.Create(new CodingLaneOptions()), Options.Create(new OllamaProviderOptions { Endpoint = endpoint }),
            new ModelSourcesStore(profile.Paths), setup, NullLogger<OllamaCodingLaneSource>.Instance);
        // Model names gain a :latest tag, which becomes -latest in the lane name. The preloaded
        // model is listed before the pulled one.
        Assert.Equal(["ollama-stub-model-latest", "ollama-coder-latest"], (await source.GetLanesAsync("c1")).Lanes.Select(l => l.Name));

        var provider = new OllamaProvider(Options.Create(new OllamaProviderOptions { Endpoint = endpoint, DefaultModel = "coder" }), new PlainHttpClientFactory(), setup);
        var readFile = new ChatToolDefinition("read_file", "Reads a file.", new JsonObject { ["type"] = "object" });
        // The prompt carries the tool name and its JSON arguments inline, and the server is
        // expected to turn them into a tool call.
        var asked = ChatMessage.Text(ChatRole.User, """please read_file {"path":"a.txt"}""");
        var call = Assert.Single((await provider.ChatWithToolsAsync(new ChatToolUseRequest { Messages = [asked], Tools = [readFile] })).ToolCalls);
        Assert.Equal(("read_file", "a.txt"), (call.Name, (string?)call.Input["path"]));
        // The second request replays the question, the assistant's tool use and a user tool result
        // that share the id c1, so the result pairs with the call it answers.
        var answer = await provider.ChatWithToolsAsync(new ChatToolUseRequest
        {
            Messages = [asked, new ChatMessage(ChatRole.Assistant, [new ToolUsePart("c1", "read_file", call.Input)]), new ChatMessage(ChatRole.User, [new ToolResultPart("c1", "hello from a.txt")])],
            Tools = [readFile],
        });
        Assert.Contains("hello from a.txt", answer.Text);
    }
}

/*
 * Runs a side-by-side comparison against a loopback server that stands in for an Ollama chat
 * model. The real routing and coding services are wired through dependency injection. Both panes
 * send the same request on the same lane, differing only in their flag. The model's edit call
 * fails and no file is written. The test then checks each pane's text, failed call count and
 * tokens, and that the continuation prompt carries only the chosen pane's answer.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using MileVan.Tests.LlmRouting;

namespace MileVan.Tests.Coding;

public sealed class SideBySideComparisonTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("side-by-side-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Both_sides_answer_as_read_only_turns_and_the_record_continues_from_the_chosen_answer()
    {
        // The model asks to write a file, then quotes what the tool said.
        using var model = new LoopbackServer((_, body) =>
        {
            // The reply depends only on the last message: a tool result is quoted back, anything
            // else asks for the edit, so each pane makes exactly one tool call and then finishes.
            var last = (body?["messages"] as JsonArray)?.LastOrDefault();
            var message = (string?)last?["role"] == "tool"
                ? new JsonObject { ["role"] = "assistant", ["content"] = "The tool said: " + (string?)last!["content"] }
                : new JsonObject
                {
                    ["role"] = "assistant", ["content"] = "",
                    ["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject
                    {
                        ["name"] = "code_edit_file", ["arguments"] = JsonNode.Parse("""{"path":"a.txt","oldText":"","newText":"hi"}"""),
                    } }),
                };
            // Each response reports 2 prompt and 3 output tokens; two responses per pane give the
            // 10 total asserted below.
            return new JsonObject { ["model"] = "stub", ["message"] = message, ["done"] = true, ["prompt_eval_count"] = 2, ["eval_count"] = 3 }.ToJsonString();
        });
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<OllamaProviderOptions>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Endpoint"] = model.Endpoint }).Build());
        services.AddSydeTorLlmRouting(o => { o.Ollama = OllamaRegistration.NativeToolsAndAdvisor; o.IncludeToolUseProviders = true; });
        services.AddSydeTorCoding(o => o.RepositoryRoot = _root, lanes => lanes.Lanes.Add(new CodingLane("local", "Ollama", "stub")));
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        // The edit tool is registered in the capability catalog so the model's call resolves to
        // it, yet the call still fails and a.txt is never created.
        provider.GetRequiredService<ICapabilityCatalog>().Register(provider.GetRequiredService<EditFileTool>().Descriptor);

        // The two sides share lane and model and differ only in the boolean, which the record
        // reports as ContextEngineEnabled.
        var comparison = new SideBySideComparisonSession(
            new(SideBySideComparisonMode.ContextEngineAbTest, "write a.txt",
                new("Left", "local", "stub", true), new("Right", "local", "stub", false)),
            SideBySideTurnRunner.For(provider, "task-1"));
        await comparison.Completion;
        var record = comparison.ToRecord("1");

        Assert.False(File.Exists(Path.Combine(_root, "a.txt")));
        foreach (var pane in new[] { record.Left, record.Right })
        {
            Assert.Equal(SideBySidePaneStatus.Done, pane.Status);
            Assert.StartsWith("The tool said: ", pane.Text);
            // One failed tool call per pane: the edit was requested but not applied.
            Assert.Equal(1, pane.FailedToolCalls);
            Assert.Equal(10, pane.TotalTokens);
        }
        Assert.False(record.Right.ContextEngineEnabled);
        // Choosing the right pane gives a prompt that holds the original request and that pane's
        // answer but no Left section.
        var prompt = record.ContinuationPrompt(SideBySideContinueChoice.Right);
        Assert.Contains("write a.txt", prompt);
        Assert.Contains(record.Right.Text, prompt);
        Assert.DoesNotContain("## Left", prompt);
    }
}

/*
 * Runs full coding turns against a local HTTP stub that answers like an Ollama chat endpoint, then
 * checks the events the orchestrator yields. Each test builds its own service provider that points
 * at the stub. The provider also registers the glob and edit-file tools in the capability catalog.
 * The stub's reply depends on whether the last message it received is a tool result, so a single
 * turn holds one tool request followed by a final answer that quotes the result. Each test
 * instance uses a fresh temp directory as the repository root and deletes it on dispose.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Skills.Models;
using MileVan.Tests.LlmRouting;

namespace MileVan.Tests.Coding;

public sealed class CodingTurnOrchestratorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("coding-turn-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Refuses every consent request and records the function name of each one. Subscribe and
    /// Respond throw NotSupportedException, so a test that uses this broker fails if the
    /// orchestrator reaches either of them.
    /// </summary>
    private sealed class Deny : IPermissionBroker
    {
        public List<string> Asked { get; } = [];
        public IDisposable Subscribe(Action<PendingPermissionRequest> onRequest) => throw new NotSupportedException();
        public void Respond(string requestId, bool approved, PermissionGrantScope scope) => throw new NotSupportedException();
        public Task<PermissionConsentResult> RequestAsync(PermissionConsentRequest request, CancellationToken ct = default)
        {
            Asked.Add(request.FunctionName);
            return Task.FromResult(new PermissionConsentResult { Approved = false });
        }
    }

    /// <summary>An Ollama-like server: asks for <paramref name="tool"/> with <paramref name="input"/>, then quotes the tool's result.</summary>
    private static LoopbackServer Model(string tool, string input) => new((_, body) =>
    {
        // The last message picks the reply. If its role is "tool", the stub answers with "The tool
        // said: " plus that content, which is why the first test can predict FinalText exactly.
        // Otherwise the stub requests the configured tool with the parsed input as arguments. A
        // missing or non-array "messages" gives null, which also takes the tool-call branch.
        var last = (body?["messages"] as JsonArray)?.LastOrDefault();
        var message = (string?)last?["role"] == "tool"
            ? new JsonObject { ["role"] = "assistant", ["content"] = "The tool said: " + (string?)last!["content"] }
            : new JsonObject
            {
                ["role"] = "assistant", ["content"] = "",
                ["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(input) } }),
            };
        // Each reply is one finished chat response with done set to true and both token counts set
        // to 1.
        return new JsonObject { ["model"] = "stub", ["message"] = message, ["done"] = true, ["prompt_eval_count"] = 1, ["eval_count"] = 1 }.ToJsonString();
    });

    /// <summary>
    /// Points the Ollama endpoint option at the stub and includes tool-use providers. Coding is
    /// rooted at _root with one lane, "local", on provider "Ollama" with model "stub".
    /// ValidateScopes makes resolving a scoped service from the root provider throw. The two tool
    /// descriptors are added to the catalog only after the provider is built, because the tools are
    /// resolved from it.
    /// </summary>
    private ServiceProvider Services(string endpoint, IPermissionBroker? broker = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<OllamaProviderOptions>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Endpoint"] = endpoint }).Build());
        services.AddSydeTorLlmRouting(o => { o.Ollama = OllamaRegistration.NativeToolsAndAdvisor; o.IncludeToolUseProviders = true; });
        services.AddSydeTorCoding(o => o.RepositoryRoot = _root, lanes => lanes.Lanes.Add(new CodingLane("local", "Ollama", "stub")));
        // Added after AddSydeTorCoding because a single-service resolve returns the last
        // registration, so a given broker replaces any default one.
        if (broker is not null) services.AddSingleton(broker);
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        var catalog = provider.GetRequiredService<ICapabilityCatalog>();
        catalog.Register(provider.GetRequiredService<GlobTool>().Descriptor);
        catalog.Register(provider.GetRequiredService<EditFileTool>().Descriptor);
        return provider;
    }

    /// <summary>
    /// Drains the orchestrator's async stream into a list, so assertions can filter the events by
    /// type after the turn has ended.
    /// </summary>
    private static async Task<List<TurnEvent>> RunAsync(ServiceProvider provider, CodingTurnRequest request)
    {
        var events = new List<TurnEvent>();
        await foreach (var e in provider.GetRequiredService<ICodingTurnOrchestrator>().RunAsync(request)) events.Add(e);
        return events;
    }

    [Fact]
    public async Task A_tool_call_runs_in_the_workspace_and_the_answer_quotes_its_result()
    {
        // The pattern "*.txt" must find this file, so the tool result is expected to contain
        // "notes.txt".
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "x");
        using var model = Model("code_glob", """{"pattern":"*.txt"}""");
        await using var provider = Services(model.Endpoint);

        var events = await RunAsync(provider, new CodingTurnRequest { ConversationId = "c1", UserMessage = "list the text files" });

        var call = Assert.Single(events.OfType<ToolCallCompleted>());
        // The model asked for "code_glob", but the completed call reports "code.glob". The
        // assertion pins that mapping between the name used in the model request and the catalog
        // id.
        Assert.Equal("code.glob", call.ToolName);
        Assert.False(call.IsError);
        Assert.Contains("notes.txt", call.Result);
        var done = Assert.Single(events.OfType<TurnCompleted>());
        Assert.Null(done.Error);
        Assert.Equal("The tool said: " + call.Result, done.FinalText);
        // The turn emits exactly one acceptance evaluation, here Unverified, and exactly one lane
        // selection, naming the only configured lane.
        Assert.Equal(CodingAcceptanceStatus.Unverified, Assert.Single(events.OfType<CodingAcceptanceEvaluated>()).Result.Status);
        Assert.Equal("local", Assert.Single(events.OfType<CodingLaneSelected>()).Lane.Name);
    }

    [Fact]
    public async Task A_change_the_person_declines_is_not_made()
    {
        using var model = Model("code_edit_file", """{"path":"a.txt","oldText":"","newText":"hello"}""");
        var broker = new Deny();
        await using var provider = Services(model.Endpoint, broker);

        var events = await RunAsync(provider, new CodingTurnRequest
        {
            ConversationId = "c2",
            UserMessage = "create a.txt",
            Permissions = CodingPermissionPolicy.From(CodingPermissionMode.Ask, null),
        });

        Assert.Equal(["code.edit_file"], broker.Asked);
        Assert.True(Assert.Single(events.OfType<ToolCallCompleted>()).IsError);
        Assert.False(File.Exists(Path.Combine(_root, "a.txt")));
    }

    [Fact]
    public async Task A_turn_on_a_lane_that_is_not_there_runs_on_none_and_says_so()
    {
        using var model = Model("code_glob", """{"pattern":"*.txt"}""");
        await using var provider = Services(model.Endpoint);

        // "gone" matches no configured lane, so no lane-selection event appears and the turn
        // completes with an ErrorMessage that names the missing lane.
        var events = await RunAsync(provider, new CodingTurnRequest { ConversationId = "c3", UserMessage = "hi", LaneName = "gone" });

        Assert.Empty(events.OfType<CodingLaneSelected>());
        Assert.Equal("No lane is named gone.", Assert.Single(events.OfType<TurnCompleted>()).ErrorMessage);
    }
}

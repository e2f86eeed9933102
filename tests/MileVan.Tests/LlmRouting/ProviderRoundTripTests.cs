using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Providers;

namespace MileVan.Tests.LlmRouting;

public sealed class ProviderRoundTripTests
{
    private static readonly ChatToolDefinition ReadFile = new("read_file", "Reads a file.", new JsonObject { ["type"] = "object" });

    private sealed class Keys(string? key) : ILlmApiKeyProvider
    {
        public Task<string?> GetApiKeyAsync(string providerName) => Task.FromResult(key);
        public Task SetApiKeyAsync(string providerName, string apiKey) => Task.CompletedTask;
        public Task<bool> HasApiKeyAsync(string providerName) => Task.FromResult(key is not null);
    }

    [Fact]
    public async Task OllamaProviderSendsToolsAndReadsTheToolCall()
    {
        using var server = new LoopbackServer((path, _) => path switch
        {
            "/api/tags" => """{"models":[{"name":"qwen3:8b","digest":"sha256:1","size":1}]}""",
            _ => """{"model":"qwen3:8b","message":{"role":"assistant","content":"","tool_calls":[{"function":{"name":"read_file","arguments":{"path":"a.txt"}}}]},"done":true,"prompt_eval_count":7,"eval_count":3}""",
        });
        var options = Options.Create(new OllamaProviderOptions { Endpoint = server.Endpoint, DefaultModel = "qwen3:8b" });
        var provider = new OllamaProvider(options, new PlainHttpClientFactory(), new OllamaSetupClient());

        // The model list comes from /api/tags.
        Assert.Equal(["qwen3:8b"], await provider.GetAvailableModelsAsync());
        var response = await provider.ChatWithToolsAsync(new ChatToolUseRequest
        {
            Messages = [ChatMessage.Text(ChatRole.User, "read a.txt")],
            Tools = [ReadFile],
        });

        var sent = server.Requests.Single(r => r.Path == "/api/chat").Body!;
        Assert.Equal("read_file", (string?)sent["tools"]![0]!["function"]!["name"]);
        // Streaming is turned off, so one JSON reply carries the whole answer.
        Assert.False((bool)sent["stream"]!);
        var call = Assert.Single(response.ToolCalls);
        Assert.Equal("read_file", call.Name);
        Assert.Equal("a.txt", (string?)call.Input["path"]);
        // prompt_eval_count becomes input tokens and eval_count becomes output tokens.
        Assert.Equal((7, 3), (response.InputTokens, response.OutputTokens));
    }

    [Fact]
    public async Task CompatibleProviderSendsToolResultsAndKeyAndReadsTheText()
    {
        using var server = new LoopbackServer((_, _) =>
            """{"model":"m1","choices":[{"message":{"role":"assistant","content":"It says hi."},"finish_reason":"stop"}],"usage":{"prompt_tokens":5,"completion_tokens":2}}""");
        var source = new ConfiguredModelSource { Name = "local", Kind = "Compatible", Endpoint = server.Endpoint + "/v1", Model = "m1" };
        // The endpoint already ends in "/v1", so only "/chat/completions" should be appended.
        var provider = ConfiguredCompatibleProvider.Create(source, new Keys("secret"), new PlainHttpClientFactory(), NullLoggerFactory.Instance);

        var response = await provider.ChatWithToolsAsync(new ChatToolUseRequest
        {
            Messages =
            [
                ChatMessage.Text(ChatRole.User, "read a.txt"),
                new ChatMessage(ChatRole.Assistant, [new ToolUsePart("c1", "read_file", new JsonObject { ["path"] = "a.txt" })]),
                new ChatMessage(ChatRole.User, [new ToolResultPart("c1", "hi")]),
            ],
            Tools = [ReadFile],
        });

        var (path, body, authorization) = server.Requests.Single();
        Assert.Equal("/v1/chat/completions", path);
        Assert.Equal("Bearer secret", authorization);
        var messages = body!["messages"]!.AsArray();
        // The chat-completions format carries tool-call arguments as a JSON string, unlike
        // Ollama's object.
        Assert.Equal("{\"path\":\"a.txt\"}", (string?)messages[1]!["tool_calls"]![0]!["function"]!["arguments"]);
        // The tool result keeps the id of the call it answers.
        Assert.Equal(("tool", "c1", "hi"), ((string?)messages[2]!["role"], (string?)messages[2]!["tool_call_id"], (string?)messages[2]!["content"]));
        Assert.Equal("It says hi.", response.Text);
        // The response names the configured source, not the provider kind.
        Assert.Equal("local", response.Provider);
    }

    [Fact]
    public async Task MissingKeyIsRefusedBeforeAnythingIsSent()
    {
        // The stub would answer with an error, but a request without its required key must never
        // reach it.
        using var server = new LoopbackServer((_, _) => """{"error":"model \"x\" not found"}""");
        var source = new ConfiguredModelSource { Name = "local", Kind = "Compatible", Endpoint = server.Endpoint, Model = "x", RequiresApiKey = true };
        var provider = ConfiguredCompatibleProvider.Create(source, new Keys(null), new PlainHttpClientFactory(), NullLoggerFactory.Instance);

        var failure = await Assert.ThrowsAsync<LlmProviderException>(() =>
            provider.ChatWithToolsAsync(new ChatToolUseRequest { Messages = [ChatMessage.Text(ChatRole.User, "hi")] }));

        // A missing key is reported as an authentication failure.
        Assert.Equal(LlmFailureCategory.Authentication, failure.Category);
        Assert.Empty(server.Requests);
    }
}

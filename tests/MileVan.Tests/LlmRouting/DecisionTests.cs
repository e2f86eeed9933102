using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.LlmRouting.Decisions;

namespace MileVan.Tests.LlmRouting;

public sealed class DecisionTests
{
    private sealed class NoCredentials : IDecisionCredentials
    {
        public Task<string> ResolveAsync(string name, CancellationToken ct) => Task.FromResult("");
    }

    private static readonly ModelDecisionCandidate[] Candidates =
    [
        new("fast", "ollama", "qwen3:8b", "quick edits"),
        new("deep", "anthropic", "claude-sonnet", "hard refactors"),
    ];

    [Fact]
    public void OnlyUnchosenOrPendingSelectionsAreAssessed()
    {
        var fresh = new SessionModelSelection { Route = "ollama", Model = "qwen3:8b" };
        // A selection assessed against a candidate counts as decided and is not assessed again.
        var assessed = ModelSelectionPolicy.Assessed(fresh, Candidates[1]);
        // A user's choice replaces even a pending explicit reassessment.
        var chosen = ModelSelectionPolicy.UserChoice(assessed with { Reassessment = ModelReassessment.Explicit }, "ollama", "qwen3:8b");

        Assert.True(ModelSelectionPolicy.ShouldAssess(fresh));
        Assert.False(ModelSelectionPolicy.ShouldAssess(assessed));
        // A failure reopens an assessed selection for a new assessment.
        Assert.True(ModelSelectionPolicy.ShouldAssess(assessed with { Reassessment = ModelReassessment.AfterFailure }));
        Assert.False(ModelSelectionPolicy.ShouldAssess(chosen));
        // Setting a delegation class on an assessed selection yields the delegation-assessed
        // origin.
        Assert.Equal(ModelSelectionOrigin.DelegationAssessed, (assessed with { DelegationClass = DelegationTaskClass.Routine }).Origin);
    }

    [Fact]
    public async Task SelectorTakesOnlyAnOfferedCandidate()
    {
        var answer = "{\"candidate\": \"deep\", \"reason\": \"large change\"}";
        // The stub answers in the chat-completions shape. The lambda reads `answer` on each
        // request, so reassigning it changes the next reply.
        using var server = new LoopbackServer((_, _) =>
            new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = answer } }) }.ToJsonString());
        var selector = new ModelDecisionSelector(new PlainHttpClientFactory(), new NoCredentials());
        var connection = new DecisionConnection { Endpoint = server.Endpoint + "/v1", Model = "judge" };

        Assert.Equal("deep", (await selector.SelectAsync(connection, "rename the module", Candidates, default)).Id);
        // "other" is not among the offered candidates. The selector must throw rather than accept
        // a model it was not offered.
        answer = "{\"candidate\": \"other\"}";
        await Assert.ThrowsAsync<InvalidOperationException>(() => selector.SelectAsync(connection, "x", Candidates, default));
        // The connection's "/v1" endpoint gets "/chat/completions" appended.
        Assert.Equal("/v1/chat/completions", server.Requests[0].Path);
    }
}

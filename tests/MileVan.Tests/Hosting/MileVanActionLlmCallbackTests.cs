using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Actions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Hosting;

public sealed class MileVanActionLlmCallbackTests
{
    private sealed class Router(bool failRouted) : ILlmRouter
    {
        public List<LlmRouterOptions> Calls { get; } = [];
        public string? LastPrompt { get; private set; }

        public Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default)
        {
            Calls.Add(request.Options!);
            LastPrompt = ((TextPart)request.Messages.Single().Parts.Single()).Text;
            if (failRouted && request.Options!.OverrideProvider is not null)
                throw new HttpRequestException("lane down");
            return Task.FromResult(new ChatToolUseResponse { Text = "answer" });
        }
    }

    private sealed class Lanes : ICodingLaneSource
    {
        private readonly CodingLaneSet _set = new([new CodingLane("cli", "ClaudeCodeNative", "opus"), new CodingLane("local", "Ollama", "qwen3:8b")], "local");
        public CodingLaneSet GetLanes() => _set;
        public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(_set);
        public ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(_set);
    }

    private static (MileVanActionLlmCallback Callback, Router Router) Create(bool failRouted)
    {
        var router = new Router(failRouted);
        var services = new ServiceCollection().AddSingleton<ILlmRouter>(router).AddSingleton<ICodingLaneSource, Lanes>().BuildServiceProvider();
        return (new MileVanActionLlmCallback(() => services), router);
    }

    [Fact]
    public async Task An_action_step_answers_from_the_chats_lane_and_falls_back_only_when_the_route_was_inherited()
    {
        var (callback, router) = Create(failRouted: true);
        Assert.Equal("answer", await callback.CompleteAsync(new CodingActionLlmRequest("Summarize\n", "abc", SessionLane: "cli")));
        Assert.Equal(("ClaudeCode", "opus"), (router.Calls[0].OverrideProvider, router.Calls[0].OverrideModel));
        Assert.Null(router.Calls[1].OverrideProvider);
        Assert.Equal("Summarize\n\n---\nabc", router.LastPrompt);

        var pinned = new CodingActionLlmRequest("Go", ActionOverride: new CodingActionModelOverride(Provider: "CodexNative", Model: "gpt-5"));
        await Assert.ThrowsAsync<HttpRequestException>(() => callback.CompleteAsync(pinned));
        Assert.Equal(("CodexCli", "gpt-5"), (router.Calls[2].OverrideProvider, router.Calls[2].OverrideModel));

        var (unrouted, _) = Create(failRouted: false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MileVanActionLlmCallback(() => null).CompleteAsync(pinned));
        Assert.Equal("answer", await unrouted.CompleteAsync(new CodingActionLlmRequest("Go")));
    }
}

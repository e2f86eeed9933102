/*
 * Checks inline completion across two lanes. When the primary provider throws, the completion goes
 * to the fallback lane and reports that lane's model. With no fallback, a remote lane is held
 * without calling the router. The fake router records each provider override it receives, so the
 * call order shows which lanes were tried.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Coding;

public sealed class CodingInlineCompletionTests
{
    private sealed class Router : ILlmRouter
    {
        public List<string?> Providers { get; } = [];

        public Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default)
        {
            // The provider is recorded before the failure check, so a failed attempt still counts.
            Providers.Add(request.Options?.OverrideProvider);
            if (request.Options?.OverrideProvider == "Down") throw new HttpRequestException("The server is down.");
            return Task.FromResult(new ChatToolUseResponse { Text = " + 1;", Model = request.Options!.OverrideModel! });
        }
    }

    [Fact]
    public async Task A_failed_lane_hands_the_completion_to_the_fallback_and_a_local_only_task_holds_remote_lanes()
    {
        var router = new Router();
        using var services = new ServiceCollection().AddSingleton<ILlmRouter>(router).BuildServiceProvider();
        var document = new IdeDocumentContext { SelectionText = "var x = 1" };
        var remote = new CodingLane("remote", "Down", "big") { ModelLocation = CodingModelLocation.ExternalService };
        var local = new CodingLane("local", "Ollama", "small") { ModelLocation = CodingModelLocation.ThisComputer };

        var done = await CodingInlineCompletion.GenerateAsync(services, "task-1", document,
            _ => Task.FromResult(new InlineGenerationPlan(remote, local, false, 0, 0, true)), CancellationToken.None);
        Assert.Equal(("completed", " + 1;", "small"), (done.State, done.Completion, done.Model));

        // Here the third plan argument is true and there is no fallback, so the remote lane is
        // held. The router log stays at two entries, so this call never reached it.
        var held = await CodingInlineCompletion.GenerateAsync(services, "task-1", document,
            _ => Task.FromResult(new InlineGenerationPlan(remote, null, true, 0, 0, true)), CancellationToken.None);
        Assert.Equal("held", held.State);
        Assert.Equal(["Down", "Ollama"], router.Providers);
    }
}

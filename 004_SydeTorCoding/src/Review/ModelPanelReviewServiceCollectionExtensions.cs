using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Review;

/// <summary>Registers the model panel and its review.panel tool.</summary>
public static class ModelPanelReviewServiceCollectionExtensions
{
    /// <summary>Adds the panel options (<paramref name="configure"/>), the panel over the routed models, and review.panel, registered when the host starts.</summary>
    public static IServiceCollection AddSydeTorModelPanelReview(
        this IServiceCollection services, Action<ModelPanelReviewOptions>? configure = null)
    {
        services.AddOptions<ModelPanelReviewOptions>().Configure(configure ?? (_ => { }));
        services.TryAddSingleton<IModelPanelCompletion, RoutedModelPanelCompletion>();
        services.TryAddSingleton<ModelPanelReviewService>();
        services.AddHostedService<ModelPanelReviewTool>();
        return services;
    }
}

/// <summary>A panel completion through the router: the lane's provider and model, no tools.</summary>
public sealed class RoutedModelPanelCompletion(ILlmRouter router) : IModelPanelCompletion
{
    public async Task<string> CompleteAsync(CodingLane lane, string prompt, int maxTokens, CancellationToken ct)
    {
        var response = await router.ChatWithToolsAsync("model-panel-review", new ChatToolUseRequest
        {
            Options = new LlmRouterOptions
            {
                OverrideProvider = lane.Provider,
                OverrideModel = string.IsNullOrWhiteSpace(lane.Model) ? null : lane.Model,
                MaxTokens = maxTokens,
            },
            Messages = [ChatMessage.Text(ChatRole.User, prompt)],
            DisableToolCalls = true,
        }, ct).ConfigureAwait(false);
        return response.Text ?? throw new InvalidOperationException($"{lane.Name} gave no answer.");
    }
}

/// <summary>review.panel input: the exact question and the material it concerns.</summary>
public sealed record ModelPanelReviewInput(string Question, string? Material = null);

/// <summary>Registers review.panel: the question goes to every configured API model, which then rank the answers blind.</summary>
public sealed class ModelPanelReviewTool(
    ICapabilityCatalog catalog, ModelPanelReviewService panel, ICurrentTurnContextAccessor turns) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        catalog.Register(ToolDescriptor.Create<ModelPanelReviewInput, string>(
            "review.panel", "review",
            "Ask every configured API model the question, then have each rank all answers blind; returns the winner, each critique and every answer.",
            ToolCostClass.Model, ToolSideEffect.ReadOnly,
            async (input, ct) => (await panel.ReviewAsync(new ModelPanelReviewRequest(
                input.Question, input.Material, null, turns.Current?.ConversationId ?? "", null, null), ct).ConfigureAwait(false)).Summary));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

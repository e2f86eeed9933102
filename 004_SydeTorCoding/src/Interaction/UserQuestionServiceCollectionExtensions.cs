using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Interaction;

/// <summary>Registers user.ask: the agent pauses its turn and puts a question to the person through the registered broker.</summary>
public static class UserQuestionServiceCollectionExtensions
{
    /// <summary>Adds the user.ask tool, registered in the capability catalog when the host starts.</summary>
    public static IServiceCollection AddSydeTorUserQuestions(this IServiceCollection services)
    {
        services.AddHostedService<UserQuestionToolRegistration>();
        return services;
    }
}

/// <summary>The user.ask tool's input: the question, its background and the choices offered.</summary>
public sealed record UserAskInput(
    string Question,
    string? Context = null,
    IReadOnlyList<UserQuestionOption>? Options = null,
    bool AllowMultiple = false,
    bool AllowFreeText = true);

/// <summary>
/// Registers user.ask. A turn nobody watches, or a host with no broker, gets <see cref="UserAnswer.NoOne"/>,
/// so the agent decides itself rather than waiting.
/// </summary>
public sealed class UserQuestionToolRegistration(
    ICapabilityCatalog catalog,
    ICurrentTurnContextAccessor turns,
    IUserQuestionBroker? broker = null) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        catalog.Register(ToolDescriptor.Create<UserAskInput, UserAnswer>(
            "user.ask", "interaction",
            "Ask the person a question that only they can decide, with optional choices and a free-text answer; the turn waits for the answer.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly, AskAsync));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private Task<UserAnswer> AskAsync(UserAskInput input, CancellationToken ct)
    {
        var turn = turns.Current;
        if (broker is null || turn is null || turn.IsUnattended)
            return Task.FromResult(UserAnswer.NoOne);
        return broker.AskAsync(new UserQuestionRequest
        {
            ConversationId = turn.ConversationId,
            Question = input.Question,
            Context = input.Context,
            Options = input.Options ?? [],
            AllowMultiple = input.AllowMultiple,
            AllowFreeText = input.AllowFreeText,
        }, ct);
    }
}

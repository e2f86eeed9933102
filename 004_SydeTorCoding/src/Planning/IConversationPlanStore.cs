namespace SydeTor.Coding.Planning;

/// <summary>Keeps each conversation's current plan.</summary>
public interface IConversationPlanStore
{
    /// <summary>Raised with the conversation id and its new plan after a plan is replaced or removed.</summary>
    event Action<string, ConversationPlan>? Changed;

    /// <summary>The conversation's plan, or <see cref="ConversationPlan.Empty"/>.</summary>
    ValueTask<ConversationPlan> GetAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Replaces the conversation's plan with <paramref name="items"/>.</summary>
    ValueTask<ConversationPlan> SetAsync(string conversationId, IReadOnlyList<PlanItem> items, CancellationToken ct = default);

    /// <summary>Removes the conversation's plan.</summary>
    ValueTask DeleteAsync(string conversationId, CancellationToken ct = default);
}

using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Coding.Planning;

/// <summary>plan.update and plan.read: the model keeps the conversation's step plan in the plan store.</summary>
public static class PlanTools
{
    public sealed record Step(string Content, string Status);

    public sealed record UpdateInput(IReadOnlyList<Step> Steps);

    public sealed record ReadInput;

    public sealed record PlanOutput(IReadOnlyList<Step> Steps, int Completed, string? Current);

    /// <summary>
    /// The plan tools over <paramref name="store"/>; the conversation is read from
    /// <paramref name="conversationId"/> at call time, and a call outside a turn is refused.
    /// </summary>
    public static IEnumerable<ToolDescriptor> Create(IConversationPlanStore store, Func<string?> conversationId)
    {
        string Conversation() => conversationId()
            ?? throw new ToolCallNotDispatchedException("The plan can be changed only during a conversation turn.");

        yield return ToolDescriptor.Create<UpdateInput, PlanOutput>(
            "plan.update", "planning",
            "Replace the step plan of this conversation. Each step has content and a status: pending, in_progress or completed. Keep one step in_progress.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            async (input, ct) =>
            {
                var (items, error) = ConversationPlanRules.Normalize(input.Steps.Select(s => (s.Content, s.Status)), strict: true);
                if (error is not null)
                    throw new ToolCallNotDispatchedException(error);
                return Output(await store.SetAsync(Conversation(), items!, ct).ConfigureAwait(false));
            });

        yield return ToolDescriptor.Create<ReadInput, PlanOutput>(
            "plan.read", "planning", "Read this conversation's step plan.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            async (_, ct) => Output(await store.GetAsync(Conversation(), ct).ConfigureAwait(false)));
    }

    private static readonly JsonSerializerOptions FocusJson = ToolUseAgentEngine.CreateToolJsonOptions();

    /// <summary>
    /// The step a <c>plan.update</c> call marks in progress: what the worker is doing now, for the
    /// live view. Null for any other call, or a plan with no step in progress.
    /// </summary>
    public static string? FromNativeFocusCall(string toolName, JsonObject? input)
    {
        if (toolName != "plan.update" || input is null)
            return null;
        try
        {
            var steps = input.Deserialize<UpdateInput>(FocusJson)?.Steps ?? [];
            var (items, _) = ConversationPlanRules.Normalize(steps.Select(s => (s.Content, s.Status)), strict: false);
            return items!.FirstOrDefault(item => item.Status == PlanItemStatus.InProgress)?.Content;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static PlanOutput Output(ConversationPlan plan) => new(
        plan.Items.Select(i => new Step(i.Content, ConversationPlanRules.Format(i.Status))).ToList(),
        plan.CompletedCount,
        plan.Current?.Content);
}

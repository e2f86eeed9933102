using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Ide;
using SydeTor.Coding.TaskControl;

namespace SydeTor.Coding.Routing;

/// <summary>
/// An inline completion for an editor: the text at the cursor goes to the task's starting model, which
/// answers with the text to insert after it. A failed or empty answer moves to the plan's fallback lane when
/// the plan allows hand-off; a task limited to local models uses only lanes on this computer.
/// </summary>
public static class CodingInlineCompletion
{
    private const string Instructions =
        "You complete code in an editor. Answer with only the text that continues the given text at the cursor, "
        + "without explanation or code fences.";

    /// <summary>
    /// Reads the route from <paramref name="plan"/> and asks its lanes in turn, without tools. The outcome is
    /// <c>completed</c> with the text, <c>held</c> when no lane may run for the task, else <c>failed</c>.
    /// </summary>
    public static async Task<InlineOutcome> GenerateAsync(
        IServiceProvider services, string taskId, IdeDocumentContext document,
        Func<CancellationToken, Task<InlineGenerationPlan>> plan, CancellationToken ct)
    {
        var chosen = await plan(ct).ConfigureAwait(false);
        var localOnly = chosen.LocalInferenceOnly
            || services.GetService<ITaskInferenceDestinationPolicy>() is { } destinations
            && await destinations.RequiresLocalInferenceAsync(taskId, ct).ConfigureAwait(false);
        var router = services.GetRequiredService<ILlmRouter>();
        CodingLane?[] lanes = chosen.HandOffOnRefusal ? [chosen.Lane, chosen.Fallback] : [chosen.Lane];
        string? detail = null;
        var asked = false;
        foreach (var lane in lanes.OfType<CodingLane>())
        {
            // A native lane runs its own agent and has no plain completion call.
            if (lane.IsNative || localOnly && lane.ModelLocation != CodingModelLocation.ThisComputer)
                continue;
            asked = true;
            ChatToolUseResponse response;
            try
            {
                response = await router.ChatWithToolsAsync(CodingTurnOrchestrator.FunctionType, new ChatToolUseRequest
                {
                    Options = new LlmRouterOptions
                    {
                        OverrideProvider = lane.Provider,
                        OverrideModel = string.IsNullOrWhiteSpace(lane.Model) ? null : lane.Model,
                        OverrideProvenance = LlmOverrideProvenance.User,
                    },
                    SystemPrompt = Instructions,
                    Messages = [ChatMessage.Text(ChatRole.User, document.SelectionText)],
                    DisableToolCalls = true,
                }, ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                detail = exception.Message;
                continue;
            }
            if (!string.IsNullOrWhiteSpace(response.Text))
                return new InlineOutcome("completed", response.Text,
                    response.Model.Length > 0 ? response.Model : lane.Model, localOnly, null);
            detail = "The model gave no completion.";
        }
        return asked
            ? new InlineOutcome("failed", null, null, localOnly, detail)
            : new InlineOutcome("held", null, null, localOnly,
                localOnly ? "Only models on this computer may complete code for this task." : "No lane can complete code inline.");
    }
}

/*
 * Asks a routed model whether an objective's output meets it and turns the answer into a verdict.
 * EvaluateAsync sends the objective and output as one user message with tool calls disabled,
 * optionally overriding provider and model. A failed call other than cancellation, a pinned route
 * answered by another provider or model, or an unreadable answer becomes an EvaluationUnavailable
 * verdict instead of an exception. Parse then reads complete and reason from the braced span of
 * the answer.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Continual;

/// <summary>
/// The generic judge of an objective's output: a model reads the objective and the output and says whether the
/// output meets it, and if not what is still missing. An answer it cannot give or that cannot be read is no verdict.
/// </summary>
public sealed partial class ContinualObjectiveAcceptanceService(ILlmRouter router) : IContinualObjectiveAcceptanceService
{
    /// <summary>The kind of work the judge's calls are routed as.</summary>
    public const string FunctionType = "goal-acceptance";

    /// <summary>
    /// The prompt fixes the reply shape that Parse reads: a boolean "complete" and a string
    /// "reason".
    /// </summary>
    private const string Instructions =
        "You check whether work meets its objective. Read the objective and the final output of the work. " +
        "Answer with one JSON object and nothing else: {\"complete\": true or false, \"reason\": \"...\"}. " +
        "complete is true only when the output shows the objective is fully met; otherwise reason says exactly what is still missing.";

    /// <inheritdoc />
    public async Task<ContinualAcceptanceVerdict> EvaluateAsync(ContinualAcceptanceRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ChatToolUseResponse response;
        try
        {
            // A blank provider or model becomes null, so the router picks that part of the route
            // itself.
            response = await router.ChatWithToolsAsync(FunctionType, new ChatToolUseRequest
            {
                Options = new LlmRouterOptions
                {
                    OverrideProvider = string.IsNullOrWhiteSpace(request.Provider) ? null : request.Provider,
                    OverrideModel = string.IsNullOrWhiteSpace(request.Model) ? null : request.Model,
                },
                SystemPrompt = Instructions,
                Messages = [ChatMessage.Text(ChatRole.User, $"Objective:\n{request.ObjectiveText}\n\nFinal output:\n{request.FinalOutput}")],
                DisableToolCalls = true,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation still propagates; any other exception is reported as no verdict, with
            // its message kept in the reason.
            return Unavailable("No judge could check the goal result: " + exception.Message);
        }
        // A pinned route is checked only after the call: an answer from any other provider or
        // model, compared ignoring case, is discarded as unavailable.
        if (request.RequireExactRoute &&
            (!string.Equals(response.Provider, request.Provider, StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(response.Model, request.Model, StringComparison.OrdinalIgnoreCase)))
            return Unavailable($"The goal result is saved. Its judge must be {request.Provider}/{request.Model}" +
                (request.ExactRouteProvenance is { Length: > 0 } why ? $" ({why})" : "") + ", which did not answer.");
        return Parse(response.Text);
    }

    /// <summary>The verdict in the judge's answer: the first JSON object it holds, with complete and reason.</summary>
    private static ContinualAcceptanceVerdict Parse(string? answer)
    {
        // The greedy Singleline match runs from the first '{' to the last '}', so for "Sure:
        // {\"complete\": true} done" it takes {"complete": true}; two separate objects in one
        // answer form a single span that fails to parse.
        var json = answer is null ? null : JsonObjectText().Match(answer);
        if (json is null || !json.Success) return Unavailable("The judge's answer could not be read. The goal result is saved.");
        try
        {
            using var document = JsonDocument.Parse(json.Value);
            var root = document.RootElement;
            // A string "true" or a number is not a verdict; only a JSON boolean counts.
            if (!root.TryGetProperty("complete", out var complete) || complete.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Unavailable("The judge's answer gave no verdict. The goal result is saved.");
            // A missing, non-string or empty reason falls back to a default that matches the
            // verdict.
            var reason = root.TryGetProperty("reason", out var given) && given.ValueKind == JsonValueKind.String && given.GetString() is { Length: > 0 } text
                ? text
                : complete.GetBoolean() ? "The output meets the objective." : "The output does not yet meet the objective.";
            return new ContinualAcceptanceVerdict(complete.GetBoolean() ? ContinualAcceptanceOutcome.Complete : ContinualAcceptanceOutcome.NeedsMore, reason);
        }
        catch (JsonException)
        {
            // Malformed JSON inside the braces lands here instead of throwing to the caller.
            return Unavailable("The judge's answer could not be read. The goal result is saved.");
        }
    }

    /// <summary>
    /// Sets both the outcome and the flag, so callers that check either one see the same result.
    /// </summary>
    private static ContinualAcceptanceVerdict Unavailable(string reason) =>
        new(ContinualAcceptanceOutcome.EvaluationUnavailable, reason) { EvaluationUnavailable = true };

    [GeneratedRegex(@"\{.*\}", RegexOptions.Singleline)]
    private static partial Regex JsonObjectText();
}

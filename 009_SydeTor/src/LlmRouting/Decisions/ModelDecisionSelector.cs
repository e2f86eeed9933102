/*
 * Builds a prompt that lists the offered candidates, posts it at temperature 0 to an OpenAI-style
 * /chat/completions endpoint, cuts the JSON object out of the reply and matches its "candidate"
 * field against the offered ids. SelectAsync and SelectDelegatedAsync share AskAsync and Pick, and
 * the delegated path also reads "task_class" and "reason" from the same answer. No step falls back
 * to a default candidate: an unreachable server, a reply without an object or an id that was not
 * offered all throw.
 */
using System.Text;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>A delegated task's choice: the candidate, how the task was classed, who decided and why.</summary>
public sealed record DelegatedModelDecision(
    ModelDecisionCandidate Candidate,
    DelegationTaskClass TaskClass,
    string DecisionProvider,
    string DecisionModel,
    string Reason)
{
    /// <summary>Whether the starting agent must check the worker's evidence (any class but Routine).</summary>
    public bool RequiresCoordinatorReview => TaskClass != DelegationTaskClass.Routine;
}

/// <summary>Asks the decision model (an OpenAI-style /chat/completions endpoint) which candidate fits a request.
/// Its answer must be a JSON object naming one of the offered candidate ids; anything else throws.</summary>
public sealed class ModelDecisionSelector(IHttpClientFactory http, IDecisionCredentials credentials)
{
    /// <summary>The candidate the decision model picks for <paramref name="request"/>.</summary>
    public async Task<ModelDecisionCandidate> SelectAsync(
        DecisionConnection connection, string request, IReadOnlyList<ModelDecisionCandidate> candidates, CancellationToken ct)
    {
        // With no candidates no answer could ever match in Pick, so this fails before any HTTP
        // call is made.
        if (candidates.Count == 0)
            throw new InvalidOperationException("No candidate model is offered.");
        var answer = await AskAsync(connection, Prompt(request, candidates, delegated: false), ct).ConfigureAwait(false);
        return Pick(answer, candidates);
    }

    /// <summary>The candidate for a delegated <paramref name="task"/>, from the eligible ones and the inherited one, with the task's class.</summary>
    public async Task<DelegatedModelDecision> SelectDelegatedAsync(
        DecisionConnection connection, string task, IReadOnlyList<ModelDecisionCandidate> eligible,
        ModelDecisionCandidate inherited, CancellationToken ct)
    {
        // The inherited candidate is listed first and any eligible entry with its id is dropped,
        // so each id appears once; for example inherited "a" with eligible ["a", "b"] offers ["a",
        // "b"].
        ModelDecisionCandidate[] offered = [inherited, .. eligible.Where(c => c.Id != inherited.Id)];
        var answer = await AskAsync(connection, Prompt(task, offered, delegated: true), ct).ConfigureAwait(false);
        var choice = Pick(answer, offered);
        // A missing or unrecognised task_class becomes Uncertain, which still sets
        // RequiresCoordinatorReview because only Routine clears it.
        var taskClass = Enum.TryParse<DelegationTaskClass>((string?)answer["task_class"], ignoreCase: true, out var parsed)
            ? parsed
            : DelegationTaskClass.Uncertain;
        // Provider and model come from the connection that answered, not from the answer; a
        // missing reason becomes an empty string.
        return new DelegatedModelDecision(choice, taskClass, connection.Provider, connection.Model, (string?)answer["reason"] ?? "");
    }

    private static string Prompt(string request, IReadOnlyList<ModelDecisionCandidate> candidates, bool delegated)
    {
        var text = new StringBuilder()
            .AppendLine("Choose the one model that best fits the request below. Candidates:");
        foreach (var c in candidates)
            text.AppendLine($"- id: {c.Id}; model: {c.Route}/{c.Model}; fits: {c.Description}");
        text.AppendLine(delegated
            ? "Answer with only a JSON object: {\"candidate\": \"<id>\", \"task_class\": \"routine|uncertain|complex\", \"reason\": \"<one sentence>\"}."
            : "Answer with only a JSON object: {\"candidate\": \"<id>\", \"reason\": \"<one sentence>\"}.");
        text.AppendLine("Request:").Append(request);
        return text.ToString();
    }

    private async Task<JsonObject> AskAsync(DecisionConnection connection, string prompt, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, connection.Endpoint.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(new JsonObject
            {
                ["model"] = connection.Model,
                ["temperature"] = 0,
                ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
            }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // A connection without a credential name is sent with no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(connection.CredentialName))
            message.Headers.Authorization = new("Bearer", await credentials.ResolveAsync(connection.CredentialName, ct).ConfigureAwait(false));
        using var response = await http.CreateClient("Decisions").SendAsync(message, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var content = (string?)body?["choices"]?[0]?["message"]?["content"] ?? "";
        // Taking the span from the first '{' to the last '}' lets prose or code fences around the
        // object through; for example "Sure: {\"candidate\":\"b\"} ok" yields {"candidate":"b"}.
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');
        // No '{', no '}', or a '}' only before the first '{' means there is no object to cut out.
        if (start < 0 || end < start)
            throw new InvalidOperationException("The decision model did not answer with a JSON object.");
        // The span starts with '{', so text that is not valid JSON inside it makes JsonNode.Parse
        // throw rather than return null.
        return JsonNode.Parse(content[start..(end + 1)]) as JsonObject
            ?? throw new InvalidOperationException("The decision model did not answer with a JSON object.");
    }

    private static ModelDecisionCandidate Pick(JsonObject answer, IReadOnlyList<ModelDecisionCandidate> candidates)
    {
        var id = (string?)answer["candidate"];
        // Ids are compared ordinally, so "B" does not match "b", and a missing "candidate" field
        // gives a null id that reaches the error message as empty.
        return candidates.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"The decision model chose '{id}', which was not offered.");
    }
}

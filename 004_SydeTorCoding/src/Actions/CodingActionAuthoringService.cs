using System.Diagnostics;
using System.Text.Json;

namespace SydeTor.Coding.Actions;

/// <summary>What a person asked an action to be, where, and on which route the model writes it.</summary>
public sealed record CodingActionAuthoringRequest(string Prompt, string? RepositoryRoot, string? SessionLane, string? SessionModel);

/// <summary>How authoring ended: whether an action was saved, a sentence, the saved action, how long it took and, on failure, the detail.</summary>
public sealed record CodingActionAuthoringResult(bool Success, string Message, CodingActionResolved? Action, TimeSpan Elapsed, string? Error = null);

/// <summary>
/// Builds an action from a person's description: the model answers with the action's JSON, which is read,
/// checked and saved to the store (a project action needs an open repository).
/// </summary>
public sealed class CodingActionAuthoringService(
    ICodingActionStore store,
    CodingActionScriptHost scriptHost,
    Func<ICodingActionLlmCallback> llm)
{
    private const string Instructions = """
        You write coding actions for a developer tool. Answer with one JSON object and nothing else:
        {"id": "lowercase-id", "name": "Short name", "description": "One sentence", "scope": "Global" or "Project",
         "kind": "CommandSequence" or "CSharpScript" or "SubAgent",
         "steps": [{"executable": "git", "arguments": ["status"], "name": "Status", "background": false}],
         "script": "C# script body when kind is CSharpScript",
         "placements": [{"surface": "CommandPalette", "condition": "Always", "order": 0}]}
        Use "Project" scope only when the request names this project. Leave out the fields that do not apply.
        """;

    /// <summary>Asks the model for the action described by <paramref name="request"/> and saves it.</summary>
    public async Task<CodingActionAuthoringResult> AuthorAsync(CodingActionAuthoringRequest request, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(request.Prompt))
            return new(false, "Describe the action to build.", null, clock.Elapsed);
        string reply;
        try
        {
            reply = await llm().CompleteAsync(new CodingActionLlmRequest(
                Instructions, request.Prompt.Trim(), 2048, request.SessionLane, request.SessionModel), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(false, "The model could not be reached.", null, clock.Elapsed, ex.Message);
        }

        var definition = Read(reply);
        if (definition is null || !CodingActionIds.IsValid(definition.Id))
            return new(false, "The model's answer was not a usable action. Rephrase the request and try again.", null, clock.Elapsed,
                reply.Length > 400 ? reply[..400] + "…" : reply);
        if (definition.Kind == CodingActionKind.CommandSequence && definition.Steps is not { Count: > 0 }
            || definition.Kind == CodingActionKind.CSharpScript && string.IsNullOrWhiteSpace(definition.Script)
            || definition.Kind == CodingActionKind.BuiltIn)
            return new(false, "The model's answer had nothing to run. Rephrase the request and try again.", null, clock.Elapsed);
        // Without an open repository a project action has nowhere to live, so it is kept globally.
        if (definition.Scope == CodingActionScope.Project && request.RepositoryRoot is null)
            definition = definition with { Scope = CodingActionScope.Global };

        var existing = await store.GetAsync(definition.Id, definition.Scope, request.RepositoryRoot, ct).ConfigureAwait(false);
        var saved = await store.SaveAsync(definition with { Id = definition.Id.ToLowerInvariant() }, request.RepositoryRoot,
            existing?.Definition.Revision, ct).ConfigureAwait(false);
        return new(true, existing is null ? $"Created \"{saved.Name}\"." : $"Updated \"{saved.Name}\".", saved, clock.Elapsed);
    }

    /// <summary>The first JSON object in <paramref name="reply"/> as an action; null when there is none.</summary>
    private static CodingActionDefinition? Read(string reply)
    {
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            return JsonSerializer.Deserialize<CodingActionDefinition>(reply[start..(end + 1)], CodingActionJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/*
 * Builds four model-callable memory tool descriptors over the memory service and store. Every
 * handler first resolves the running turn from the turn context provider, and when there is no
 * turn it returns a failed MemoryToolResult instead of throwing. Remember and recall hand their
 * input to the service. Forget and hide share a local builder with three steps: an optional check
 * of the person's own message through MemoryUserIntent, a lookup of the fact in the scope's stored
 * document, and the edit applied with that fact's id and version. Facts go back to the model as
 * MemoryView records.
 */
using System.Text.RegularExpressions;
using SydeTor.Agent.Catalog;

namespace SydeTor.PersonalMemory;

/// <summary>How the memory tools guard destructive calls.</summary>
public sealed class PersonalMemoryToolOptions
{
    /// <summary>When set, memory.forget and memory.hide run only when the person's message in this turn asks for it.</summary>
    public bool RequireUserRequestForForgetAndHide { get; set; }
}

/// <summary>Reads what the person asks of memory in their own words.</summary>
public static partial class MemoryUserIntent
{
    /// <summary>
    /// False for null, empty or whitespace text. Otherwise any forget, delete, erase or remove as a
    /// whole word matches, as does a phrase like "don't remember" or "stop remembering".
    /// </summary>
    public static bool AsksToForget(string? userMessage)
        => !string.IsNullOrWhiteSpace(userMessage) && Forget().IsMatch(userMessage);

    /// <summary>
    /// Any message that asks to forget also counts as asking to hide, so a forget request unlocks
    /// both tools.
    /// </summary>
    public static bool AsksToHide(string? userMessage)
        => !string.IsNullOrWhiteSpace(userMessage) && (Hide().IsMatch(userMessage) || AsksToForget(userMessage));

    /// <summary>
    /// The word boundaries keep "forgetful" from matching. The optional apostrophe accepts both
    /// "dont" and "don't", and case is ignored.
    /// </summary>
    [GeneratedRegex(@"\b(forget|delete|erase|remove)\b|\b(don'?t|do not|stop)\s+(remember|remembering)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Forget();

    /// <summary>
    /// Matches phrases such as "hide it", "stop bringing that up", "do not mention" or "don't use".
    /// </summary>
    [GeneratedRegex(@"\b(hide|suppress)\b|\b(don'?t|do not|stop)\s+(bring(ing)?\s+(it|this|that)\s+up|mention(ing)?|us(e|ing))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Hide();
}

/// <summary>
/// The personal memory tools a model may call during a turn: memory.remember, memory.recall,
/// memory.forget and memory.hide. Each works in the running turn's scope and refuses outside a turn.
/// </summary>
public static class PersonalMemoryTools
{
    /// <summary>
    /// Kind is optional and is passed to the service unchanged.
    /// </summary>
    public sealed record RememberInput(string Text, string? Kind = null);

    public sealed record RecallInput(string? Query = null, int? Limit = null);

    /// <summary>
    /// Id may hold either a fact's Id or its Reference.
    /// </summary>
    public sealed record ChangeInput(string Id);

    /// <summary>
    /// Version is the fact's version as the store returned it.
    /// </summary>
    public sealed record MemoryView(string Id, string Reference, string Text, string Kind, long Version);

    public sealed record MemoryToolResult(bool Ok, string Message, IReadOnlyList<MemoryView> Memories);

    /// <summary>
    /// Because this is an iterator, nothing below runs until the caller enumerates it, and each
    /// enumeration builds fresh descriptors.
    /// </summary>
    public static IEnumerable<ToolDescriptor> Create(PersonalMemoryService service, IPersonalMemoryStore store,
        IPersonalMemoryTurnContextProvider turns, PersonalMemoryToolOptions? options = null)
    {
        // With the defaults, RequireUserRequestForForgetAndHide is false, so forget and hide skip
        // the intent check.
        options ??= new PersonalMemoryToolOptions();

        yield return ToolDescriptor.Create<RememberInput, MemoryToolResult>(
            "memory.remember", "personal-memory",
            "Remember a lasting fact or preference the person stated about themselves (one short sentence). Never store secrets.",
            ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, ct) =>
            {
                if (turns.Resolve(null) is not { } turn)
                    return NoTurn();
                var result = await service.RememberAsync(turn, input.Text, input.Kind, ct).ConfigureAwait(false);
                // Counts as success only when a fact comes back and it was either captured or
                // found as a duplicate. A duplicate reports the stored fact with "Already
                // remembered.".
                return result.Fact is { } fact && (result.Captured || result.Duplicate)
                    ? new(true, result.Duplicate ? "Already remembered." : "Remembered.", [View(fact)])
                    : new(false, result.Reason ?? "Not remembered.", []);
            },
            dataAccess: ToolDataAccessClass.Private);

        yield return ToolDescriptor.Create<RecallInput, MemoryToolResult>(
            "memory.recall", "personal-memory",
            "Recall what you know about the person: memories sharing words with query (all recent ones when it is empty).",
            ToolCostClass.CheapRead, ToolSideEffect.ReadOnly,
            async (input, ct) =>
            {
                if (turns.Resolve(null) is not { } turn)
                    return NoTurn();
                // Temporary chats refuse recall before the service is asked.
                if (turn.Incognito)
                    return new(false, "This is a temporary chat; memory is not read.", []);
                var facts = await service.RecallAsync(turn.Scope, input.Query, input.Limit, ct).ConfigureAwait(false);
                // Three matching facts, for example, give the message "3 memories."
                return new(true, facts.Count == 0 ? "Nothing remembered matches." : $"{facts.Count} memories.", [.. facts.Select(View)]);
            },
            dataAccess: ToolDataAccessClass.Private, idempotent: true);

        // Forget and hide differ only in their intent check, their success text and the edit they
        // apply.
        yield return Change("memory.forget", "Forget one memory (by id or reference) when the person asks you to.",
            forget: true, (scope, fact, ct) => service.ForgetAsync(scope, fact.Id, fact.Version, ct));
        yield return Change("memory.hide", "Stop bringing up one memory (by id or reference) when the person asks; it stays listed for them.",
            forget: false, (scope, fact, ct) => service.SetSuppressedAsync(scope, fact.Id, fact.Version, true, ct));

        // Captures turns, options and store from Create, so every change tool shares the same turn
        // lookup and guard.
        ToolDescriptor Change(string id, string description, bool forget, Func<MemoryScope, MemoryFact, CancellationToken, Task<MemoryEditResult>> apply)
            => ToolDescriptor.Create<ChangeInput, MemoryToolResult>(
                id, "personal-memory", description, ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
                async (input, ct) =>
                {
                    if (turns.Resolve(null) is not { } turn)
                        return NoTurn();
                    // The check reads the authenticated message of the turn, not anything the
                    // model put in the tool input.
                    if (options.RequireUserRequestForForgetAndHide
                        && !(forget ? MemoryUserIntent.AsksToForget(turn.AuthenticatedUserMessage) : MemoryUserIntent.AsksToHide(turn.AuthenticatedUserMessage)))
                        return new(false, "Only the person can ask for this; their message in this turn did not.", []);
                    var document = await store.ReadAsync(turn.Scope, ct).ConfigureAwait(false);
                    // Reads the whole scope document and takes the first fact whose Id or
                    // Reference equals the input.
                    if (document.Facts.FirstOrDefault(f => f.Id == input.Id || f.Reference == input.Id) is not { } fact)
                        return new(false, $"No memory {input.Id}.", []);
                    var result = await apply(turn.Scope, fact, ct).ConfigureAwait(false);
                    // On failure the message is Detail, or the Outcome name when Detail is null.
                    // The view shows the fact as it was read before the edit.
                    return new(result.Succeeded, result.Succeeded ? (forget ? "Forgotten." : "Hidden.") : result.Detail ?? result.Outcome.ToString(), [View(fact)]);
                },
                dataAccess: ToolDataAccessClass.Private);
    }

    /// <summary>
    /// The shared refusal every tool returns when Resolve finds no turn.
    /// </summary>
    private static MemoryToolResult NoTurn() => new(false, "Memory tools work only inside a conversation turn.", []);

    private static MemoryView View(MemoryFact fact) => new(fact.Id, fact.Reference, fact.Text, fact.Kind, fact.Version);
}

namespace SydeTor.Agent.Runtime;

/// <summary>Keys of the agent runtime's instruction texts.</summary>
public static class AgentInstructionKeys
{
    /// <summary>Head of a follow-up message sent into a Codex thread that already holds the task.</summary>
    public const string CodexTaskFollowUp = "codex.task-follow-up";
}

/// <summary>The instruction texts the agent runtime sends, by key.</summary>
public static class AgentRuntimeCatalog
{
    private static readonly IReadOnlyDictionary<string, string> FollowUpHeads = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [AgentInstructionKeys.CodexTaskFollowUp] =
            "The person follows up in the same task. Your earlier work in this thread stands; continue from it, and answer the new message below.",
    };

    /// <summary>The follow-up head for <paramref name="key"/>; throws for an unknown key.</summary>
    public static string GetTaskFollowUpHead(string key) =>
        FollowUpHeads.TryGetValue(key, out var head) ? head : throw new KeyNotFoundException($"No follow-up head \"{key}\".");
}

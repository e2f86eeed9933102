namespace SydeTor.Agent.Runtime;

/// <summary>
/// Marks text the engine itself puts into a conversation as a user-role message (a continuation, a resume
/// note), so transcripts can tell it apart from what the person typed.
/// </summary>
public static class EngineAuthoredNotice
{
    /// <summary>The marker an engine-authored message starts with.</summary>
    public const string Prefix = "[engine notice] ";

    /// <summary>Whether <paramref name="text"/> was written by the engine rather than the person.</summary>
    public static bool IsEngineAuthored(string? text) =>
        text is not null && text.TrimStart().StartsWith(Prefix.TrimEnd(), StringComparison.Ordinal);
}

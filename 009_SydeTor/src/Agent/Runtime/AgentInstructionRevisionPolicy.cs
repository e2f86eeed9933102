namespace SydeTor.Agent.Runtime;

/// <summary>An earlier wording of an agent's instructions, kept when the user replaced it.</summary>
/// <param name="Text">The replaced instructions.</param>
/// <param name="ReplacedAtUtc">When they were replaced.</param>
public sealed record AgentInstructionRevision(string Text, DateTimeOffset ReplacedAtUtc);

/// <summary>How much of an agent's instruction history is kept.</summary>
public static class AgentInstructionRevisionPolicy
{
    /// <summary>The revisions kept, newest last.</summary>
    public const int MaximumRevisions = 20;

    /// <summary>
    /// The history with <paramref name="replaced"/> added as of <paramref name="now"/>, keeping only the
    /// newest <see cref="MaximumRevisions"/>. A blank text adds nothing.
    /// </summary>
    public static IReadOnlyList<AgentInstructionRevision> Retain(
        IReadOnlyList<AgentInstructionRevision>? history, string? replaced, DateTimeOffset now)
    {
        List<AgentInstructionRevision> kept = [.. history ?? []];
        if (!string.IsNullOrWhiteSpace(replaced)) kept.Add(new AgentInstructionRevision(replaced, now));
        return kept.Count <= MaximumRevisions ? kept : kept[^MaximumRevisions..];
    }

    /// <summary>The lowercase hex SHA-256 of <paramref name="text"/>'s UTF-8 bytes.</summary>
    public static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

namespace SydeTor.Coding.Agents;

/// <summary>
/// Agent ids are conversation ids, and the store uses them as file names: ASCII letters, digits,
/// dot, dash and underscore, at most 128 characters, no leading dot and no "..".
/// </summary>
public static class AgentIds
{
    public const int MaxLength = 128;

    public static bool IsValid(string? id) =>
        !string.IsNullOrEmpty(id)
        && id.Length <= MaxLength
        && id[0] != '.'
        && !id.Contains("..", StringComparison.Ordinal)
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}

/// <summary>The isolation an agent may ask for.</summary>
public static class AgentIsolation
{
    /// <summary>The agent works in a git worktree of its own, on a new branch.</summary>
    public const string Worktree = "worktree";

    /// <summary>
    /// <see cref="Worktree"/> for any casing of it; null for blank or "none" (the shared checkout).
    /// Any other value is refused.
    /// </summary>
    public static string? Normalize(string? isolation)
    {
        if (string.IsNullOrWhiteSpace(isolation) || isolation.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
            return null;
        if (isolation.Trim().Equals(Worktree, StringComparison.OrdinalIgnoreCase))
            return Worktree;
        throw new ArgumentException($"Unknown isolation \"{isolation.Trim()}\". Use \"worktree\" or leave it out.");
    }
}

using SydeTor.Coding.Routing;

namespace SydeTor.Coding;

/// <summary>
/// One coding turn's resolved execution scope. A value is resolved before the model
/// is called; the operating system and native-agent lane have no access to
/// ambient harness configuration.
/// </summary>
public sealed record CodingWorkspace
{
    /// <summary>Canonical repository root (git toplevel) tools execute against.</summary>
    public required string RepositoryRoot { get; init; }

    /// <summary>
    /// Resolved against the process working directory when RepositoryRoot is relative, and
    /// recomputed on each read.
    /// </summary>
    public string FullRoot => Path.GetFullPath(RepositoryRoot);

    /// <summary>The task checkout the turn runs in, when the conversation is bound to one.</summary>
    public Agents.TaskWorktreeBinding? TaskWorktree { get; init; }

    /// <summary>Harness worktree lane for mutating execution when selected.</summary>
    public string? LaneName { get; init; }

    /// <summary>
    /// Repository-owned completion commands. Empty means this operation makes no
    /// deterministic acceptance claim; the harness never substitutes a generic string.
    /// </summary>
    public IReadOnlyList<CodingAcceptanceCommand> AcceptanceChecks { get; init; } = [];

    /// <summary>
    /// Every executable scope whose instruction files may drive this one turn. Empty
    /// falls back to the single configured <see cref="CodingWorkspace.RepositoryRoot"/>
    /// (geometry-identical to a resolver-disabled harness). Non-empty replaces the
    /// one-root list wholesale with its ORDER PRESERVED — resolver order is not
    /// alphabetical, and the hierarchy chain is root→leaf — and dedups by normalized
    /// full path only; a symlink alias stays a distinct element and may contribute
    /// byte-identical instruction text twice. The primary repository identity
    /// (<see cref="RepositoryRoot"/>) is owned by the harness and is never added,
    /// removed, or replaced by an element here; the bound on the marshalled copy's
    /// element length is the CALLER's per-element guard (this immutable carrier does
    /// not clamp element strings itself).
    /// </summary>
    public IReadOnlyList<string> InstructionRoots { get; init; } = [];
}

namespace SydeTor.Coding.Agents;

/// <summary>A branch a new task worktree can start from, and the commit it points at.</summary>
public sealed record TaskBranch(string Ref, string Commit);

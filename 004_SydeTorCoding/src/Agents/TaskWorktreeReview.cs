namespace SydeTor.Coding.Agents;

/// <summary>
/// A comparison of a task's worktree with its destination: both commits, whether the worktree has
/// uncommitted changes, whether the destination can be fast-forwarded to the task's commit, a one-line
/// summary and the changed files (<c>git diff --stat</c>).
/// </summary>
public sealed record TaskWorktreeReview(
    string SourceCommit,
    string DestinationCommit,
    bool HasUncommittedChanges,
    bool CanIntegrate,
    string Summary,
    string Changes);

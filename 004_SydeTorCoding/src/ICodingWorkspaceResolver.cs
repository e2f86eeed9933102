namespace SydeTor.Coding;

/// <summary>
/// Resolves, before each turn, the workspace a conversation's tools run against: its repository
/// root, lane worktree, acceptance checks and instruction roots.
/// </summary>
public interface ICodingWorkspaceResolver
{
    Task<CodingWorkspace> ResolveAsync(string conversationId, CancellationToken ct = default);
}

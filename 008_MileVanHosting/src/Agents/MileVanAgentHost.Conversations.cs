using SydeTor.Coding.Agents;

namespace MileVan.Hosting.Agents;

public sealed partial class MileVanAgentHost
{
    /// <summary>
    /// Creates an agent's conversation as a session under its parent's repository, on the requested
    /// lane and model or else the parent's, and, for worktree isolation, in a git worktree of its own
    /// made from the parent's checkout. A failure after the worktree exists removes it again.
    /// </summary>
    public async Task<AgentConversation> CreateAgentConversationAsync(AgentConversationRequest request, CancellationToken ct)
    {
        var parent = await _sessions.GetAsync(request.ParentConversationId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The parent conversation does not exist.");
        var lane = string.IsNullOrWhiteSpace(request.Lane) ? parent.LaneName : request.Lane.Trim();
        var model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model.Trim()
            : lane is null ? null : parent.ModelChoices.GetValueOrDefault(lane);
        AgentWorktree? worktree = null;
        try
        {
            if (request.Isolation == AgentIsolation.Worktree)
                worktree = await AgentWorktrees.CreateAsync(parent.WorkingRoot ?? parent.RepositoryRoot, _paths.WorktreesDirectory,
                    "agent-" + Guid.NewGuid().ToString("N")[..12], ct).ConfigureAwait(false);
            var workingRoot = worktree?.WorkingRoot
                ?? (string.IsNullOrWhiteSpace(request.WorkingDirectory) ? null
                    : Path.GetFullPath(request.WorkingDirectory, parent.WorkingRoot ?? parent.RepositoryRoot));
            var child = await _sessions.CreateAsync(parent.RepositoryRoot,
                string.IsNullOrWhiteSpace(request.Title) ? "Agent" : request.Title.Trim(), lane, ct, model,
                parentSessionId: parent.Id, workingRoot: workingRoot).ConfigureAwait(false);
            return new AgentConversation(child.Id, worktree);
        }
        catch when (worktree is not null)
        {
            await AgentWorktrees.TryRemoveAsync(worktree, CancellationToken.None, deleteBranch: true).ConfigureAwait(false);
            throw;
        }
    }
}

/*
 * Picks the repository root that a conversation's coding operations should use. An override
 * registered for the conversation is returned as is. Otherwise the latest session binding is
 * observed and any bound task worktree is validated. The root then falls back in order: worktree
 * root, session working root, session repository root, configured repository root. A checkout with
 * a pending interrupted integration is refused with an exception.
 */
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Agents;

namespace MileVan.Hosting;

/// <summary>Current-entry boundary for conversation-bound repository operations.</summary>
public sealed class SessionCodingWorkspaceResolver : ICodingWorkspaceResolver
{
    private readonly WorkspaceSessionCatalog sessions;
    private readonly IOptions<CodingOptions> options;
    private readonly Improvement.SessionWorkspaceOverrides? overrides;

    /// <summary>Observes the latest journal-backed binding for the exact conversation.</summary>
    /// <param name="sessions">Conversation binding store.</param>
    /// <param name="options">The CWD repository fallback for unbound conversations.</param>
    public SessionCodingWorkspaceResolver(
        WorkspaceSessionCatalog sessions,
        IOptions<CodingOptions> options,
        Improvement.SessionWorkspaceOverrides? overrides = null)
    {
        this.sessions = sessions;
        this.options = options;
        this.overrides = overrides;
    }

    /// <summary>Validates the current binding and resolves the workspace root for the conversation.</summary>
    public async Task<CodingWorkspace> ResolveAsync(
        string conversationId,
        CancellationToken ct = default)
    {
        // An override short-circuits everything below, so it skips worktree validation and the
        // pending-integration check.
        var scoped = overrides?.TryGet(conversationId);
        if (scoped is not null) return scoped;
        var session = await sessions.ObserveAsync(conversationId, ct).ConfigureAwait(false);
        var worktree = session?.TaskWorktree;
        if (worktree is not null)
            await TaskWorktrees.ValidateBindingAsync(worktree, ct).ConfigureAwait(false);
        // For example, a session with no task worktree and no working root but a repository root
        // resolves to that repository root. With no session at all, the configured option is used.
        var workingRoot = session?.TaskWorktree?.Worktree.WorkingRoot
            ?? session?.WorkingRoot
            ?? session?.RepositoryRoot
            ?? options.Value.RepositoryRoot;
        // This check runs against whichever root won the fallback, including the configured one
        // for unbound conversations.
        if (await sessions.ObservePendingIntegrationAsync(workingRoot, ct).ConfigureAwait(false))
            throw new TaskWorktreeUnavailableException(
                "This checkout has an interrupted worktree integration. Review the destination before continuing.");

        return new CodingWorkspace
        {
            RepositoryRoot = workingRoot,
            TaskWorktree = session?.TaskWorktree
        };
    }
}

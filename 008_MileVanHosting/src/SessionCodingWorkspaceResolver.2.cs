/*
 * Picks the repository folder for a conversation. An override for that conversation wins.
 * Otherwise the session's working root is used, and the configured RepositoryRoot only when the
 * catalog has no session or root for it.
 */
using SydeTor.Coding;
using MileVan.Hosting.Improvement;
using Microsoft.Extensions.Options;

namespace MileVan.Hosting;

/// <summary>The active chat's folder is authoritative; the launch folder only preserves old tools.</summary>
public sealed class SessionCodingWorkspaceResolver(
    WorkspaceSessionCatalog sessions,
    IOptions<CodingOptions> options,
    SessionWorkspaceOverrides? overrides = null) : ICodingWorkspaceResolver
{
    public async Task<CodingWorkspace> ResolveAsync(string conversationId, CancellationToken ct = default) =>
        overrides?.TryGet(conversationId) is { } alternate
            ? alternate
            : new CodingWorkspace { RepositoryRoot = (await sessions.GetAsync(conversationId, ct).ConfigureAwait(false))?.WorkingRoot ?? options.Value.RepositoryRoot };
}

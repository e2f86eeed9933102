/*
 * Resolves every conversation to a workspace holding only the configured repository root, whatever
 * the conversation id; other workspace fields keep their defaults, and the options are read on
 * each call.
 */
using Microsoft.Extensions.Options;

namespace SydeTor.Coding;

/// <summary>Default resolver; derives the request-start authority only from options.</summary>
public sealed class OptionsCodingWorkspaceResolver : ICodingWorkspaceResolver
{
    private IOptions<CodingOptions> _options;

    public OptionsCodingWorkspaceResolver(IOptions<CodingOptions> options)
    {
        _options = options;
    }

    public Task<CodingWorkspace> ResolveAsync(
        string conversationId,
        CancellationToken ct = default) =>
        Task.FromResult(new CodingWorkspace
        {
            RepositoryRoot = _options.Value.RepositoryRoot
        });
}

using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Native;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// Keeps user-configured MCP servers reachable through the same capability domain
/// as are those registered with the connector manager at composition time. Servers configured
/// after startup would otherwise remain invisible until the host restarted.
/// </summary>
internal sealed class ExternalMcpProfileResolver : IProfileResolver
{
    private readonly IProfileResolver _inner;
    private readonly ExternalMcpToolCatalog _external;

    public ExternalMcpProfileResolver(IProfileResolver inner, ExternalMcpToolCatalog external)
    { _inner = inner; _external = external; }

    internal IProfileResolver Inner => _inner;

    /// <summary>
    /// Publishes any due external servers before the inner resolver builds the profile, so servers
    /// configured after startup appear without a restart.
    /// </summary>
    public async Task<ResolvedProfile> ResolveAsync(string conversationId, Guid? explicitProfileId = null,
        CancellationToken ct = default)
    {
        // Native-agent turns already have their tool set pinned; publishing
        // external servers there would only stall the turn.
        if (!HostToolBridgeScope.Active)
            await _external.EnsurePublishedAsync(ct).ConfigureAwait(false);
        // Reached also when publishing was skipped, so profiles resolve inside native-agent turns
        // too.
        return await _inner.ResolveAsync(conversationId, explicitProfileId, ct).ConfigureAwait(false);
    }
}

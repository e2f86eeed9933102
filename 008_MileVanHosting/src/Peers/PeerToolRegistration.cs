/*
 * At host start, adds each peer work tool that PeerTools.Create builds to the capability catalog;
 * stopping removes nothing.
 */
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Peers;

namespace MileVan.Hosting.Peers;

/// <summary>Registers the peer work tools at host start, gated by the current turn's delegation check.</summary>
internal sealed class PeerToolRegistration(
    ICapabilityCatalog catalog, PeerCoordinator coordinator, IPeerWorkBridge bridge,
    PeerToolScope scope, ICurrentTurnContextAccessor turns) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The lambdas read turns.Current each time they run, not once here, so the delegation
        // check and conversation id follow whichever turn is current.
        foreach (var tool in PeerTools.Create(coordinator, bridge, () => scope.CanDelegate(turns.Current), () => scope.ConversationId(turns.Current)))
            catalog.Register(tool);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

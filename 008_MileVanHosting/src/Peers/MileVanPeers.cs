/*
 * Registers the peer features: the SwarmSpan bridge, the collaboration service, a per-conversation
 * scope, and hosted services that add peer tools to the capability catalog at startup.
 * AddMileVanPeers wires these services and appends peer instructions to the coding options. The
 * registration classes hold no state of their own. They read the current turn only when a tool
 * calls the gate or scope delegate they pass in, so each call is judged against the turn active at
 * that moment.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Peers;
using SydeTor.Missions;

namespace MileVan.Hosting.Peers;

public static class MileVanPeers
{
    /// <summary>
    /// Uses TryAdd for the bridge, coordinator, collaboration and scope, so a host that registered
    /// any of them earlier keeps its own; the named client, hosted services and options
    /// post-configuration are added on every call.
    /// </summary>
    public static IServiceCollection AddMileVanPeers(
        this IServiceCollection services,
        MileVanDataPaths paths,
        IConfiguration configuration)
    {
        // "Peers:Enabled" defaults to true when the key is absent; when false, no peer services,
        // tools or instructions are added.
        if (!configuration.GetValue("Peers:Enabled", defaultValue: true)) return services;
        // Peer traffic uses its own named client, with redirects and any system proxy turned off.
        services.AddHttpClient("milevan-peers")
            .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false
            });
        // The token lookup is wrapped in a delegate, so the SwarmSpan data directory setting is
        // read each time the bridge invokes it, not once at registration.
        services.TryAddSingleton<SwarmSpanPeerBridge>(sp => new SwarmSpanPeerBridge(
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("milevan-peers"),
            () => SwarmSpanPeerBridge.FindToken(configuration["Peers:SwarmSpanDataDirectory"])));
        // These three interfaces all resolve to the one SwarmSpanPeerBridge singleton, so work,
        // file and collaboration calls share a single bridge and HTTP client.
        services.TryAddSingleton<IPeerWorkBridge>(sp => sp.GetRequiredService<SwarmSpanPeerBridge>());
        services.TryAddSingleton<IPeerFileBridge>(sp => sp.GetRequiredService<SwarmSpanPeerBridge>());
        services.TryAddSingleton<IPeerCollaborationBridge>(sp => sp.GetRequiredService<SwarmSpanPeerBridge>());
        services.TryAddSingleton<PeerCoordinator>();
        // Captures are written under "peer-captures" in the data root. Progress is reported only
        // if an IAgentToolProgressBroker is registered; otherwise the status is dropped.
        services.TryAddSingleton(sp => new PeerCollaboration(
            sp.GetRequiredService<IPeerWorkBridge>(), sp.GetRequiredService<IPeerCollaborationBridge>(),
            () => System.IO.Path.Combine(paths.RootDirectory, "peer-captures"),
            status => sp.GetService<IAgentToolProgressBroker>()?.ReportCurrent(status)));
        // Scope id is "milevan-" plus the lowercase hex SHA-256 of root directory, newline and
        // conversation id: 74 characters in all. The same conversation under a different data root
        // gets a different id. A null turn yields null.
        services.TryAddSingleton<PeerToolScope>(sp => new PeerToolScope(turn => turn is null ? null
            : "milevan-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(paths.RootDirectory + "\n" + turn.ConversationId))).ToLowerInvariant(),
            turn => turn?.CommunicationScopeUserInitiated == true && !turn.IsUnattended
                && !sp.GetRequiredService<ActiveCodingWorkspaces>().IsUnattendedTurn(turn.ConversationId)
                && !sp.GetRequiredService<AgentTeam>().IsAgent(turn.ConversationId)));
        // Hosted services run StartAsync at host start, which is when the peer tools enter the
        // catalog.
        services.AddHostedService<PeerToolRegistration>();
        services.AddHostedService<PeerFilesRegistration>();
        services.AddHostedService<PeerCollaborationRegistration>();
        // PostConfigure runs after other configuration of CodingOptions. Existing instructions are
        // trimmed and the peer text is appended after a newline. Empty or whitespace-only
        // instructions are replaced by the peer text alone. Either way, the "Peers:" and
        // "Collaboration:" paragraphs are joined by Environment.NewLine.
        services.PostConfigure<CodingOptions>(coding => coding.AdditionalInstructions =
            string.IsNullOrWhiteSpace(coding.AdditionalInstructions)
            ? "Peers: when the person requests a swarm or delegation across their devices, use peers.list to discover paired computers and their fresh OS, architecture, CPU, RAM, GPUs, local inference providers/models, and jobs. Use peers.delegate for each independent piece, specifying requirements (platform, architecture, memory, GPU, local inference, provider/model) or an exact peer id. The least busy matching peer is selected. Use executionMode=job and an advertised job for repeatable builds/checks; do not spend a model turn executing an available job. Give a complete goal, source revision, how the receiver obtains source, constraints, success criteria, and expected artifacts. Local paths do not identify remote paths. Transfer selected source/patches using peers.send_file and confirm completion with peers.transfer_status, or use a receiver-owned checkout/job. Do not share credentials or assume dirty files are present remotely. Keep one writer per checkout; require isolated branches/patches for parallel edits and review them before integration. Continue local work and collect with peers.wait or peers.work. Keep following required assignments until they finish or report a concrete blocker; do not end the project merely because dispatch succeeded. A timeout or stale status does not prove the remote process stopped: reconcile peers.work before retrying an assignment. Results and artifact paths are evidence to verify; a launch is not completion. Even a terminal Completed status can mean an agent turn ended while a detached process continues. Check the returned goal, successCriteria, expectedArtifacts and completionNotice: require actual artifacts and acceptance evidence before treating that part as done. Keep short component tests in the foreground; use a receiver-owned job for long deterministic builds so process exit owns completion. peers.cancel requests a stop but inspect the returned state before reassigning. Only delegate work within the person's requested swarm; do not start unrelated work or nested peer swarms. SwarmSpan owns pairing and remote authorization; use its normal pairing/settings workflow if it reports missing setup." + Environment.NewLine
              + "Collaboration: peers.message sends text into this conversation's shared thread with a peer, which is how you steer a persistent or visible agent session you started there with peers.delegate (executionMode persistent or visible), ask it a question, or hand it new information; collect replies with peers.inbox, which returns only this conversation's messages. Messages are conversation, not proof of completion: confirm results through peers.work artifacts. peers.screen drives another computer's screen, windows, keyboard and mouse with plain-text commands (send 'help' for the list; 'screens', 'windows', 'screenshot', 'controls in <window>', 'click', 'type', 'press'). It works on any paired device running a controllable SwarmSpan (not the sandboxed Mac Store edition). Observe before acting: screenshot or list controls, act, then screenshot to verify. Inputs are sent once and never retried; after a timeout or no-response, look at the screen before repeating anything. Never type credentials, make purchases, or touch windows the person did not ask about. Screenshot files are short-lived: read them now."
            : coding.AdditionalInstructions.Trim() + Environment.NewLine
              + "Peers: when the person requests a swarm or delegation across their devices, use peers.list to discover paired computers and their fresh OS, architecture, CPU, RAM, GPUs, local inference providers/models, and jobs. Use peers.delegate for each independent piece, specifying requirements (platform, architecture, memory, GPU, local inference, provider/model) or an exact peer id. The least busy matching peer is selected. Use executionMode=job and an advertised job for repeatable builds/checks; do not spend a model turn executing an available job. Give a complete goal, source revision, how the receiver obtains source, constraints, success criteria, and expected artifacts. Local paths do not identify remote paths. Transfer selected source/patches using peers.send_file and confirm completion with peers.transfer_status, or use a receiver-owned checkout/job. Do not share credentials or assume dirty files are present remotely. Keep one writer per checkout; require isolated branches/patches for parallel edits and review them before integration. Continue local work and collect with peers.wait or peers.work. Keep following required assignments until they finish or report a concrete blocker; do not end the project merely because dispatch succeeded. A timeout or stale status does not prove the remote process stopped: reconcile peers.work before retrying an assignment. Results and artifact paths are evidence to verify; a launch is not completion. Even a terminal Completed status can mean an agent turn ended while a detached process continues. Check the returned goal, successCriteria, expectedArtifacts and completionNotice: require actual artifacts and acceptance evidence before treating that part as done. Keep short component tests in the foreground; use a receiver-owned job for long deterministic builds so process exit owns completion. peers.cancel requests a stop but inspect the returned state before reassigning. Only delegate work within the person's requested swarm; do not start unrelated work or nested peer swarms. SwarmSpan owns pairing and remote authorization; use its normal pairing/settings workflow if it reports missing setup." + Environment.NewLine
              + "Collaboration: peers.message sends text into this conversation's shared thread with a peer, which is how you steer a persistent or visible agent session you started there with peers.delegate (executionMode persistent or visible), ask it a question, or hand it new information; collect replies with peers.inbox, which returns only this conversation's messages. Messages are conversation, not proof of completion: confirm results through peers.work artifacts. peers.screen drives another computer's screen, windows, keyboard and mouse with plain-text commands (send 'help' for the list; 'screens', 'windows', 'screenshot', 'controls in <window>', 'click', 'type', 'press'). It works on any paired device running a controllable SwarmSpan (not the sandboxed Mac Store edition). Observe before acting: screenshot or list controls, act, then screenshot to verify. Inputs are sent once and never retried; after a timeout or no-response, look at the screen before repeating anything. Never type credentials, make purchases, or touch windows the person did not ask about. Screenshot files are short-lived: read them now.");
        return services;
    }
}

/// <summary>
/// Exposes peer file tools, gated by whether the turn current at call time may delegate.
/// </summary>
internal sealed class PeerFilesRegistration(
    ICapabilityCatalog catalog, IPeerFileBridge bridge, ISandboxPathResolver paths,
    PeerToolScope scope, ICurrentTurnContextAccessor turns) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Each tool from PeerFileTools.Create is registered once per start. The gate lambda is
        // stored, not evaluated, so the delegation check happens per call.
        foreach (var tool in PeerFileTools.Create(bridge, paths, () => scope.CanDelegate(turns.Current))) catalog.Register(tool);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Stopping does not unregister the tools.
    /// </summary>
    public Task StopAsync(System.Threading.CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Exposes collaboration tools keyed by the scope id of the turn current at call time; with no
/// current turn the id is null.
/// </summary>
internal sealed class PeerCollaborationRegistration(
    ICapabilityCatalog catalog, PeerCollaboration collaboration,
    PeerToolScope scope, ICurrentTurnContextAccessor turns) : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The scope lambda gives each conversation its own hashed id, so messages and inbox reads
        // are kept separate per conversation and data root.
        foreach (var tool in PeerCollaborationTools.Create(collaboration, () => scope.ConversationId(turns.Current)))
            catalog.Register(tool);
        return Task.CompletedTask;
    }
    public Task StopAsync(System.Threading.CancellationToken cancellationToken) => Task.CompletedTask;
}

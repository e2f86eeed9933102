/*
 * Registers peer delegation services in the dependency container, unless the "Peers:Enabled"
 * setting is false, and exposes peer file tools to coding turns. A named HTTP client with
 * redirects and proxy turned off feeds one SwarmSpanPeerBridge singleton, which serves both the
 * work-bridge and file-bridge interfaces. A PeerToolScope turns each turn into a per-conversation
 * scope id and a yes/no delegation decision. The file-tool registration gates tools through that
 * decision for whichever turn is current when the gate runs. The coding instructions are extended
 * with a fixed peers guidance paragraph after all other configuration has run.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Coding;
using SydeTor.Coding.Peers;
using SydeTor.Missions;

namespace MileVan.Hosting.Peers;

public static class MileVanPeers
{
    public static IServiceCollection AddMileVanPeers(this IServiceCollection services, MileVanDataPaths paths, IConfiguration configuration)
    {
        // GetValue falls back to true, so a missing key leaves peers enabled; only an explicit
        // false returns early, and then nothing below is registered.
        if (!configuration.GetValue("Peers:Enabled", true))
            return services;
        // The name must match the CreateClient call below; a different name would get a default
        // handler that follows redirects and uses the system proxy.
        services.AddHttpClient("milevan-peers").ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseProxy = false
        });
        // The token lookup is passed as a lambda, so the SwarmSpan data directory setting is read
        // when the bridge calls it rather than at registration; TryAdd lets an earlier
        // registration of the bridge take precedence.
        services.TryAddSingleton(sp => new SwarmSpanPeerBridge(
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("milevan-peers"),
            () => SwarmSpanPeerBridge.FindToken(configuration["Peers:SwarmSpanDataDirectory"])));
        // Both bridge interfaces resolve to the same concrete singleton, so work and file
        // operations share one bridge and one HTTP client.
        services.TryAddSingleton<IPeerWorkBridge>(sp => sp.GetRequiredService<SwarmSpanPeerBridge>());
        services.TryAddSingleton<SydeTor.Coding.Peers.IPeerFileBridge>(sp => sp.GetRequiredService<SwarmSpanPeerBridge>());
        services.TryAddSingleton<PeerCoordinator>();
        // The scope id hashes the data root, a newline and the conversation id with SHA-256 and
        // gives "milevan-" plus 64 lowercase hex characters. The same conversation under another
        // data root therefore gets another id, and a null turn gets null. Delegation is allowed
        // only for a user-initiated communication scope. The turn must not be flagged unattended,
        // must not be tracked as unattended by ActiveCodingWorkspaces, and must not belong to an
        // agent; a null turn is refused.
        services.TryAddSingleton(sp => new PeerToolScope(
            turn => turn is null ? null : "milevan-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(paths.RootDirectory + "\n" + turn.ConversationId))).ToLowerInvariant(),
            turn => turn?.CommunicationScopeUserInitiated == true
                && !turn.IsUnattended
                && !sp.GetRequiredService<ActiveCodingWorkspaces>().IsUnattendedTurn(turn.ConversationId)
                && !sp.GetRequiredService<SydeTor.Coding.Agents.AgentTeam>().IsAgent(turn.ConversationId)));
        // Hosted services start with the host, so tool registration happens at startup rather than
        // during container build.
        services.AddHostedService<PeerToolRegistration>();
        services.AddHostedService<PeerFilesRegistration>();
        // PostConfigure runs after every Configure callback, so the paragraph lands after whatever
        // instructions configuration supplied. Blank existing text is replaced outright; otherwise
        // it is trimmed and the paragraph is joined on a new line.
        services.PostConfigure<CodingOptions>(coding => coding.AdditionalInstructions = string.IsNullOrWhiteSpace(coding.AdditionalInstructions)
            ? "Peers: when the person requests a swarm or delegation across their devices, use peers.list to discover paired computers and their fresh OS, architecture, CPU, RAM, GPUs, local inference providers/models, and jobs. Use peers.delegate for each independent piece, specifying requirements (platform, architecture, memory, GPU, local inference, provider/model) or an exact peer id. The least busy matching peer is selected. Use executionMode=job and an advertised job for repeatable builds/checks; do not spend a model turn executing an available job. Give a complete goal, source revision, how the receiver obtains source, constraints, success criteria, and expected artifacts. Local paths do not identify remote paths. Transfer selected source/patches using peers.send_file and confirm completion with peers.transfer_status, or use a receiver-owned checkout/job. Do not share credentials or assume dirty files are present remotely. Keep one writer per checkout; require isolated branches/patches for parallel edits and review them before integration. Continue local work and collect with peers.wait or peers.work. Keep following required assignments until they finish or report a concrete blocker; do not end the project merely because dispatch succeeded. A timeout or stale status does not prove the remote process stopped: reconcile peers.work before retrying an assignment. Results and artifact paths are evidence to verify; a launch is not completion. Even a terminal Completed status can mean an agent turn ended while a detached process continues. Check the returned goal, successCriteria, expectedArtifacts and completionNotice: require actual artifacts and acceptance evidence before treating that part as done. Keep short component tests in the foreground; use a receiver-owned job for long deterministic builds so process exit owns completion. peers.cancel requests a stop but inspect the returned state before reassigning. Only delegate work within the person's requested swarm; do not start unrelated work or nested peer swarms. SwarmSpan owns pairing and remote authorization; use its normal pairing/settings workflow if it reports missing setup."
            : coding.AdditionalInstructions.Trim() + Environment.NewLine + "Peers: when the person requests a swarm or delegation across their devices, use peers.list to discover paired computers and their fresh OS, architecture, CPU, RAM, GPUs, local inference providers/models, and jobs. Use peers.delegate for each independent piece, specifying requirements (platform, architecture, memory, GPU, local inference, provider/model) or an exact peer id. The least busy matching peer is selected. Use executionMode=job and an advertised job for repeatable builds/checks; do not spend a model turn executing an available job. Give a complete goal, source revision, how the receiver obtains source, constraints, success criteria, and expected artifacts. Local paths do not identify remote paths. Transfer selected source/patches using peers.send_file and confirm completion with peers.transfer_status, or use a receiver-owned checkout/job. Do not share credentials or assume dirty files are present remotely. Keep one writer per checkout; require isolated branches/patches for parallel edits and review them before integration. Continue local work and collect with peers.wait or peers.work. Keep following required assignments until they finish or report a concrete blocker; do not end the project merely because dispatch succeeded. A timeout or stale status does not prove the remote process stopped: reconcile peers.work before retrying an assignment. Results and artifact paths are evidence to verify; a launch is not completion. Even a terminal Completed status can mean an agent turn ended while a detached process continues. Check the returned goal, successCriteria, expectedArtifacts and completionNotice: require actual artifacts and acceptance evidence before treating that part as done. Keep short component tests in the foreground; use a receiver-owned job for long deterministic builds so process exit owns completion. peers.cancel requests a stop but inspect the returned state before reassigning. Only delegate work within the person's requested swarm; do not start unrelated work or nested peer swarms. SwarmSpan owns pairing and remote authorization; use its normal pairing/settings workflow if it reports missing setup.");
        return services;
    }
}

/// <summary>
/// Publishes the peer file tools into the capability catalog once, when the host starts.
/// </summary>
sealed class PeerFilesRegistration(SydeTor.Agent.Abstractions.ICapabilityCatalog catalog, SydeTor.Coding.Peers.IPeerFileBridge bridge,
    SydeTor.Missions.ISandboxPathResolver paths, PeerToolScope scope, SydeTor.Agent.Runtime.ICurrentTurnContextAccessor turns) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The gate is a lambda over turns.Current, so it tests the turn that is current when it
        // runs, not the one current at startup.
        foreach (var tool in PeerFileTools.Create(bridge, paths, () => scope.CanDelegate(turns.Current)))
            catalog.Register(tool);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registered tools stay in the catalog on shutdown; stopping does nothing.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

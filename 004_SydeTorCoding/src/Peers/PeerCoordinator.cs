namespace SydeTor.Coding.Peers;

/// <summary>Finds the paired devices that meet a request, least busy first, and hands work to the best.</summary>
public sealed class PeerCoordinator(IPeerWorkBridge bridge)
{
    /// <summary>
    /// The online peers, those that meet <paramref name="requirements"/> first, least busy first; each other one (one that does
    /// not meet them or does not answer) with its reason.
    /// </summary>
    public async Task<IReadOnlyList<PeerCandidate>> DiscoverAsync(PeerRequirements requirements, CancellationToken ct)
    {
        var peers = (await bridge.ListPeersAsync(ct).ConfigureAwait(false))
            .Where(p => p.Online && (requirements.PeerId is null || string.Equals(p.DeviceId, requirements.PeerId, StringComparison.OrdinalIgnoreCase)));
        var candidates = new List<PeerCandidate>();
        foreach (var peer in peers)
        {
            try
            {
                var capabilities = await bridge.CapabilitiesAsync(peer.DeviceId, ct).ConfigureAwait(false);
                candidates.Add(new PeerCandidate(peer, capabilities)
                {
                    Reason = Meets(capabilities, requirements) ? null : "Does not meet this request's platform, hardware, model or job requirements.",
                });
            }
            catch (InvalidOperationException error)
            {
                candidates.Add(new PeerCandidate(peer, null) { Reason = "Did not answer: " + error.Message });
            }
        }
        return candidates.OrderByDescending(c => c.Matches).ThenBy(c => c.Capabilities?.ActiveWork ?? int.MaxValue)
            .ThenBy(c => c.Peer.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Hands <paramref name="assignment"/> to the least busy peer that meets <paramref name="requirements"/>.</summary>
    /// <exception cref="InvalidOperationException">No paired peer meets the requirements.</exception>
    public async Task<PeerWorkHandle> DelegateAsync(PeerRequirements requirements, PeerAssignment assignment, CancellationToken ct)
    {
        var best = (await DiscoverAsync(requirements, ct).ConfigureAwait(false)).FirstOrDefault(c => c.Matches)
            ?? throw new InvalidOperationException("No paired peer meets these requirements. Use peers.list to see what each peer offers.");
        return await bridge.AssignAsync(assignment with { DeviceId = best.Peer.DeviceId, ExecutionMode = requirements.ExecutionMode }, ct).ConfigureAwait(false);
    }

    /// <summary>Whether a peer with <paramref name="c"/> meets <paramref name="r"/>.</summary>
    public static bool Meets(PeerCapabilities c, PeerRequirements r)
    {
        static bool Same(string? want, string? have) => want is null || string.Equals(want, have, StringComparison.OrdinalIgnoreCase);
        var hardware = c.Hardware;
        var gpuMemory = hardware?.Gpus.Select(g => g.UnifiedMemory ? hardware.TotalMemoryBytes ?? 0 : g.DedicatedMemoryBytes ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        var providers = c.Providers.Where(p => p.Available
            && (Same(r.Provider, p.ProviderId) || Same(r.Provider, p.DisplayName))
            && (r.Model is null || p.Models.Contains(r.Model, StringComparer.OrdinalIgnoreCase))
            && (!r.LocalInference || p.LocalInference)
            && (r.ExecutionMode == "job" || p.ExecutionModes.Count == 0 || p.ExecutionModes.Contains(r.ExecutionMode, StringComparer.OrdinalIgnoreCase)));
        return Same(r.Platform, c.Platform) && Same(r.Architecture, c.Architecture)
            && (r.MinMemoryBytes is null || hardware?.TotalMemoryBytes >= r.MinMemoryBytes)
            && (r.MinLogicalProcessors is null || hardware?.LogicalProcessors >= r.MinLogicalProcessors)
            && (!r.Gpu || hardware?.Gpus.Count > 0)
            && (r.MinGpuMemoryBytes is null || gpuMemory >= r.MinGpuMemoryBytes)
            && (r.JobId is null
                ? r.Provider is null && r.Model is null && !r.LocalInference || providers.Any()
                : c.Jobs.Any(j => j.Available && string.Equals(j.JobId, r.JobId, StringComparison.OrdinalIgnoreCase)));
    }
}

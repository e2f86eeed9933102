namespace SydeTor.Coding.Peers;

/// <summary>The peer service's work API: paired devices, their capabilities, and work handed to them.</summary>
public interface IPeerWorkBridge
{
    Task<IReadOnlyList<PeerIdentity>> ListPeersAsync(CancellationToken ct);
    Task<PeerCapabilities> CapabilitiesAsync(string deviceId, CancellationToken ct);
    Task<PeerWorkHandle> AssignAsync(PeerAssignment assignment, CancellationToken ct);
    Task<IReadOnlyList<PeerWork>> ListWorkAsync(CancellationToken ct);
    Task<PeerWork> WorkAsync(string workId, CancellationToken ct);

    /// <summary>The work once its sequence passes <paramref name="since"/>, or as it stands after <paramref name="timeoutSeconds"/>.</summary>
    Task<PeerWork> WaitAsync(string workId, long since, int timeoutSeconds, CancellationToken ct);
    Task<PeerWork> CancelAsync(string workId, CancellationToken ct);
}

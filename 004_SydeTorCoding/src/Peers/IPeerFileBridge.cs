using System.Text.Json;

namespace SydeTor.Coding.Peers;

/// <summary>The peer service's file API: remote listings and transfers in both directions.</summary>
public interface IPeerFileBridge
{
    Task<JsonElement> FilesAsync(string peer, string path, CancellationToken ct);
    Task<JsonElement> SendFileAsync(string peer, string localPath, CancellationToken ct);
    Task<JsonElement> PullFileAsync(string peer, string remotePath, string localDest, CancellationToken ct);
    Task<JsonElement> TransferAsync(string transferId, CancellationToken ct);
}

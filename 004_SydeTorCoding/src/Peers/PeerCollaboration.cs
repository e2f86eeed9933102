using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Coding.Peers;

/// <summary>
/// Messages with paired computers in a conversation's own thread, and commands to their screens.
/// A peer is named by its device id or display name. Screenshots come back as files in the capture
/// folder, which keeps them only for a short while.
/// </summary>
public sealed class PeerCollaboration(IPeerWorkBridge work, IPeerCollaborationBridge bridge,
    Func<string> captureDirectory, Action<string> reportStatus)
{
    /// <summary>How long a screenshot file is kept.</summary>
    public static readonly TimeSpan CaptureLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Sends a message into the conversation's thread with the peer.</summary>
    public async Task<JsonElement> MessageAsync(string threadId, string peer, string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("A message needs text.");
        var device = await ResolveAsync(peer, ct).ConfigureAwait(false);
        reportStatus($"Messaging {device.DisplayName}");
        return await bridge.SendMessageAsync(device.DeviceId, threadId, text, ct).ConfigureAwait(false);
    }

    /// <summary>The conversation's messages after <paramref name="since"/>.</summary>
    public Task<JsonElement> InboxAsync(string threadId, long since, CancellationToken ct) =>
        bridge.MessagesAsync(threadId, since, ct);

    /// <summary>
    /// Runs a screen command once. An image in the reply (<c>screenshot</c>, base64 PNG) is written
    /// to the capture folder and replaced by its path.
    /// </summary>
    public async Task<JsonElement> ScreenAsync(string peer, string command, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("Send a screen command, or 'help' for the list.");
        var device = await ResolveAsync(peer, ct).ConfigureAwait(false);
        reportStatus($"{device.DisplayName}: {command.Trim()}");
        var reply = await bridge.ScreenAsync(device.DeviceId, command.Trim(), ct).ConfigureAwait(false);
        if (reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("screenshot", out var image)
            || image.ValueKind != JsonValueKind.String)
            return reply;
        var folder = Directory.CreateDirectory(captureDirectory()).FullName;
        foreach (var old in Directory.EnumerateFiles(folder, "*.png"))
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(old) > CaptureLifetime) File.Delete(old);
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(image.GetString()!), ct).ConfigureAwait(false);
        var node = JsonNode.Parse(reply.GetRawText())!.AsObject();
        node.Remove("screenshot");
        node["screenshotPath"] = path;
        return JsonSerializer.SerializeToElement(node);
    }

    private async Task<PeerIdentity> ResolveAsync(string peer, CancellationToken ct)
    {
        var peers = await work.ListPeersAsync(ct).ConfigureAwait(false);
        return peers.FirstOrDefault(p => string.Equals(p.DeviceId, peer, StringComparison.Ordinal))
            ?? peers.FirstOrDefault(p => string.Equals(p.DisplayName, peer?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No paired computer is named '{peer}'. Use peers.list.");
    }
}

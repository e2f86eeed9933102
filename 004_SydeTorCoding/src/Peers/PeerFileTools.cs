using System.Text.Json;
using SydeTor.Agent.Catalog;
using SydeTor.Missions;

namespace SydeTor.Coding.Peers;

/// <summary>
/// The peer file tools: <c>peers.files</c>, <c>peers.send_file</c>, <c>peers.pull_file</c> and
/// <c>peers.transfer_status</c>. Local paths resolve against the agent's workspace.
/// </summary>
public static class PeerFileTools
{
    /// <summary>peers.files: a remote folder's listing.</summary>
    public sealed record FilesInput(string Peer, string Path = "");

    /// <summary>peers.send_file: a local file or folder to send.</summary>
    public sealed record SendInput(string Peer, string LocalPath);

    /// <summary>peers.pull_file: a remote file to copy here.</summary>
    public sealed record PullInput(string Peer, string RemotePath, string LocalDest);

    /// <summary>peers.transfer_status: a transfer's progress.</summary>
    public sealed record TransferInput(string TransferId);

    /// <summary>The tools; each call first asks <paramref name="allowed"/> whether the turn may use peers.</summary>
    public static IReadOnlyList<ToolDescriptor> Create(IPeerFileBridge bridge, ISandboxPathResolver paths, Func<bool> allowed)
    {
        void Gate()
        {
            if (!allowed()) throw new InvalidOperationException("Peer tools are only for work the person asked to spread across their devices in this conversation.");
        }

        return
        [
            ToolDescriptor.Create<FilesInput, JsonElement>("peers.files", "peers", "List a folder on a paired computer.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                (input, ct) => { Gate(); return bridge.FilesAsync(input.Peer, input.Path, ct); }, ["peers", "files", "list"], idempotent: true),
            ToolDescriptor.Create<SendInput, JsonElement>("peers.send_file", "peers",
                "Send a file or folder from this workspace to a paired computer; confirm with peers.transfer_status.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.ExternalWrite,
                (input, ct) => { Gate(); return bridge.SendFileAsync(input.Peer, paths.Resolve(input.LocalPath), ct); }, ["peers", "send", "upload"]),
            ToolDescriptor.Create<PullInput, JsonElement>("peers.pull_file", "peers",
                "Copy a file from a paired computer into this workspace.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.LocalWrite,
                (input, ct) => { Gate(); return bridge.PullFileAsync(input.Peer, input.RemotePath, paths.Resolve(input.LocalDest), ct); }, ["peers", "pull", "download"]),
            ToolDescriptor.Create<TransferInput, JsonElement>("peers.transfer_status", "peers", "Show a file transfer's progress.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                (input, ct) => { Gate(); return bridge.TransferAsync(input.TransferId, ct); }, ["peers", "transfer"], idempotent: true),
        ];
    }
}

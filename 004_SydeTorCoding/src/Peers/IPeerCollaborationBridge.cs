using System.Text.Json;

namespace SydeTor.Coding.Peers;

/// <summary>The peer service's collaboration API: per-conversation message threads and remote screen control.</summary>
public interface IPeerCollaborationBridge
{
    /// <summary>Posts <paramref name="text"/> to the thread <paramref name="threadId"/> shared with <paramref name="peer"/>.</summary>
    Task<JsonElement> SendMessageAsync(string peer, string threadId, string text, CancellationToken ct);

    /// <summary>The thread's messages after sequence <paramref name="since"/>.</summary>
    Task<JsonElement> MessagesAsync(string threadId, long since, CancellationToken ct);

    /// <summary>Runs one plain-text screen command (<c>help</c>, <c>screenshot</c>, <c>click</c>...) on <paramref name="peer"/>.</summary>
    Task<JsonElement> ScreenAsync(string peer, string command, CancellationToken ct);
}

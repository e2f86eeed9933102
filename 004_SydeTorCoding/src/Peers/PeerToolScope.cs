using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Peers;

/// <summary>Which conversation a peer tool call belongs to, and whether its turn may delegate to peers.</summary>
public sealed class PeerToolScope(Func<CurrentTurnContext?, string?> conversationId, Func<CurrentTurnContext?, bool> canDelegate)
{
    /// <summary>The scope id of <paramref name="turn"/>'s conversation; null without a turn.</summary>
    public string? ConversationId(CurrentTurnContext? turn) => conversationId(turn);

    /// <summary>True when <paramref name="turn"/> may hand work to peers.</summary>
    public bool CanDelegate(CurrentTurnContext? turn) => canDelegate(turn);
}

/*
 * Builds the three peer collaboration tools over one PeerCollaboration instance. Each tool's
 * handler reads the current conversation's thread id through scopeId when it is called, and
 * forwards the parsed input to the matching PeerCollaboration method. Message and screen are
 * marked as external writes, while inbox is marked as a network read and the only idempotent tool.
 */
using System.Text.Json;
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Peers;

/// <summary>The collaboration tools: <c>peers.message</c>, <c>peers.inbox</c> and <c>peers.screen</c>.</summary>
public static class PeerCollaborationTools
{
    /// <summary>peers.message: text for the conversation's thread with a peer.</summary>
    public sealed record MessageInput(string Peer, string Text);

    /// <summary>peers.inbox: messages after a sequence number.</summary>
    public sealed record InboxInput(long Since = 0);

    /// <summary>peers.screen: one plain-text screen command.</summary>
    public sealed record ScreenInput(string Peer, string Command);

    /// <summary>The tools; each call is keyed by <paramref name="scopeId"/>, the current conversation's thread.</summary>
    public static IReadOnlyList<ToolDescriptor> Create(PeerCollaboration collaboration, Func<string?> scopeId)
    {
        // This runs on each tool call, not once in Create, so every call uses the conversation
        // current at that moment; a null scope throws before any peer request is made.
        string Thread() => scopeId() ?? throw new InvalidOperationException("Peer messages belong to a running conversation.");

        // peers.screen calls Thread() only to refuse calls outside a conversation and discards the
        // id, since ScreenAsync is addressed to the device rather than to a thread.
        return
        [
            ToolDescriptor.Create<MessageInput, JsonElement>("peers.message", "peers",
                "Send text into this conversation's shared thread with a paired computer (steer an agent session started there, ask it, inform it).",
                ToolCostClass.RemoteNetwork, ToolSideEffect.ExternalWrite,
                (input, ct) => collaboration.MessageAsync(Thread(), input.Peer, input.Text, ct), ["peers", "message", "chat"]),
            ToolDescriptor.Create<InboxInput, JsonElement>("peers.inbox", "peers",
                "Read the replies in this conversation's peer threads after a sequence number.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.Network,
                (input, ct) => collaboration.InboxAsync(Thread(), input.Since, ct), ["peers", "inbox", "messages"], idempotent: true),
            ToolDescriptor.Create<ScreenInput, JsonElement>("peers.screen", "peers",
                "Drive a paired computer's screen with one plain-text command ('help' lists them). Sent once, never retried.",
                ToolCostClass.RemoteNetwork, ToolSideEffect.ExternalWrite,
                (input, ct) => { Thread(); return collaboration.ScreenAsync(input.Peer, input.Command, ct); }, ["peers", "screen", "click", "type", "screenshot"]),
        ];
    }
}

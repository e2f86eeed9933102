namespace SydeTor.Agent.Runtime;

/// <summary>A request for context to add to a turn's prompt: the conversation and the message it is for.</summary>
public sealed record ContextInjectionRequest(string ConversationId, string? UserMessage = null);

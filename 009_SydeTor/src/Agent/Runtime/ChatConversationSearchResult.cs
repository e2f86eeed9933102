namespace SydeTor.Agent.Runtime;

/// <summary>A conversation a search found, with the matching text and the turn it stands in (null for the title).</summary>
public sealed record ChatConversationSearchResult(ChatConversationInfo Conversation, string Preview, Guid? TurnId);

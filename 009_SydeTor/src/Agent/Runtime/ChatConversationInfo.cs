namespace SydeTor.Agent.Runtime;

/// <summary>The header of a stored conversation: its id, title, profile and activity times.</summary>
public sealed record ChatConversationInfo(
    string Id,
    string Title,
    Guid? ProfileId,
    DateTime CreatedUtc,
    DateTime LastActivityUtc,
    bool IsPinned = false);

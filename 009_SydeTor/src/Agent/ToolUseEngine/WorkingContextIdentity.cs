namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Whose working context a checkpoint holds: a profile's conversation, or one mission in it.</summary>
public sealed record WorkingContextIdentity(Guid ProfileId, string ConversationId, Guid? MissionId = null);

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// The instructions a working context was built under; a checkpoint made under another digest or
/// steering revision no longer speaks for the conversation.
/// </summary>
public sealed record WorkingContextAuthority(string Digest, long SteeringRevision);

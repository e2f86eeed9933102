namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Whose working context is wanted and the instructions it must have been built under.</summary>
public sealed record WorkingContextState(WorkingContextIdentity Identity, WorkingContextAuthority Authority);

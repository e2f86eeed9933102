using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>A profile with the tools that a conversation is offered under it.</summary>
public sealed record ResolvedProfile(AgentProfileSnapshot Profile, IReadOnlyList<ToolDescriptor> Tools);

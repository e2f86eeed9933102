using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>One tool call as the guards see it before it runs.</summary>
public sealed record ToolInvocationRequest(string ToolId, ToolSideEffect SideEffect, object Input, string ConversationId);

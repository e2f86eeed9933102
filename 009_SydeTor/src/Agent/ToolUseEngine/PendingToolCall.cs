using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>A tool call the model requested that has no result yet; <paramref name="StartedUtc"/> is set once it began running.</summary>
public sealed record PendingToolCall(
    string CallId,
    string ToolName,
    string InputJson,
    ToolSideEffect? SideEffect,
    DateTimeOffset RequestedUtc,
    DateTimeOffset? StartedUtc);

namespace SydeTor.Coding.Native;

/// <summary>Which native agent a prompt is written for.</summary>
internal enum PromptKind
{
    Codex = 0
}

/// <summary>What a native CLI's tool calls may change, by canonical tool name.</summary>
internal static class NativeToolSideEffects
{
    /// <summary>The side effect of one Codex tool item.</summary>
    public static SydeTor.Agent.Catalog.ToolSideEffect Codex(string name, System.Text.Json.Nodes.JsonObject input) => name switch
    {
        CodexNativeLaneRunner.CommandToolName => SydeTor.Agent.Catalog.ToolSideEffect.ProcessExec,
        CodexNativeLaneRunner.FileChangeToolName => SydeTor.Agent.Catalog.ToolSideEffect.LocalWrite,
        CodexNativeLaneRunner.WebSearchToolName => SydeTor.Agent.Catalog.ToolSideEffect.Network,
        CodexNativeLaneRunner.McpToolName => SydeTor.Agent.Catalog.ToolSideEffect.External,
        _ => SydeTor.Agent.Catalog.ToolSideEffect.Mixed
    };
}

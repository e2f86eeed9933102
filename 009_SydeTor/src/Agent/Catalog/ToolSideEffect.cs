namespace SydeTor.Agent.Catalog;

/// <summary>What a tool call may change; <see cref="ReadOnly"/>, <see cref="Read"/> and <see cref="None"/> change nothing.</summary>
public enum ToolSideEffect
{
    None,
    ReadOnly,
    Read,
    AgentStateChange,
    LocalWrite,
    GitWrite,
    ProcessExec,
    Execute,
    Network,
    ShellNetwork,
    External,
    ExternalWrite,
    Mixed
}

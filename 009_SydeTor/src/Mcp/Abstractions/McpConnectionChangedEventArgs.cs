namespace SydeTor.Mcp.Abstractions;

/// <summary>What happened to a connection.</summary>
public enum McpConnectionChangeKind
{
    /// <summary>The connection was opened.</summary>
    Added,

    /// <summary>The connection closed: it was disconnected or its server went away.</summary>
    Removed,

    /// <summary>The connection's settings were replaced.</summary>
    Updated,

    /// <summary>The server was started again under the same connection.</summary>
    Restarted
}

/// <summary>A change to one connection of an <see cref="IMcpConnectorManager"/>.</summary>
public sealed class McpConnectionChangedEventArgs(Guid connectionId, string name, McpConnectionChangeKind kind) : EventArgs
{
    /// <summary>The connection that changed.</summary>
    public Guid ConnectionId { get; } = connectionId;

    /// <summary>The server name it was opened under.</summary>
    public string Name { get; } = name;

    /// <summary>What happened.</summary>
    public McpConnectionChangeKind Kind { get; } = kind;
}

namespace SydeTor.Coding.Routing;

/// <summary>
/// OS containment applied to a native-lane launch, weakest first.
/// </summary>
public enum NativeLaneContainment
{
    /// <summary>No containment beyond the operator-owned MCP server and the CLI's own approvals.</summary>
    None = 0,

    /// <summary>Clean environment with egress suppressed and per-launch scratch; no mount or credential claim.</summary>
    EgressSuppressed = 1,

    /// <summary>Writes confined to the workspace, no network, no MCP servers, user config and rules ignored.</summary>
    WorkspaceConfined = 2
}

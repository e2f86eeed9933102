using SydeTor.Coding.Routing;

namespace SydeTor.Coding;

/// <summary>
/// Opt-in native coding-agent integrations. Provider choice and MCP launch details
/// are host-owned; no unconfigured substitute is fabricated.
/// </summary>
public sealed class NativeAgentOptions
{
    /// <summary>
    /// Preferred SydeTor MCP server endpoint. Callers are responsible for making
    /// this an authorized, session-bound local server; a nonempty relative command
    /// is resolved within the selected workspace by the harness.
    /// </summary>
    public McpServerLaunch? McpServer { get; set; }

    /// <summary>
    /// Host-supplied fail-closed reason explaining why an actually configured repository
    /// MCP server cannot be attached to the selected session. The harness never makes up
    /// a transport, Bridge URL, or credential.
    /// </summary>
    public string? McpServerUnavailableReason { get; set; }

    /// <summary>Ordered provider-specific additional session MCP servers.</summary>
    public List<McpServerLaunch> ExternalMcpServers { get; set; } = [];

    /// <summary>Explicit Codex-native app connector/plugin opt-in; each connector remains disabled.</summary>
    public bool AllowCodexAppConnectors { get; set; }

    /// <summary>Explicit Claude Code claude.ai connector opt-in.</summary>
    public bool AllowClaudeAiConnectors { get; set; }

    /// <summary>
    /// OS containment applied to every native-lane launch. CONTRACT, not advice:
    /// the lane includes at least one shell-exec native tool and a malicious
    /// repository instruction file is in its context, so with containment disabled
    /// its ONLY filesystem boundary is the operator-owned MCP server (see the class
    /// comment). Left <see langword="null"/> it is selected from platform readiness:
    /// the enforcing probe when <see cref="NativeContainmentProcess"/> also fits the
    /// cgroup budget, otherwise this conservative tier (verified egress suppression
    /// under a clean env plus per-launch runtime scratch and terse logs; no mount or
    /// credential enforcement). A host that stacks its own sandbox on top names the
    /// claim explicitly: an explicit descriptor is honored after its CGroup2 budget
    /// check, and the verifier attests what is applied (never broader than "no
    /// egress, no credential/mount claim by itself").
    /// </summary>
    public NativeLaneContainment? DefaultContainment { get; set; }

    /// <summary>
    /// Codex sandbox policy: read-only | workspace-write | bypass. Default bypass — inside the
    /// already admitted, worktree-isolated, permissioned lane the harness-owned seatbelt/landlock
    /// persistence sandbox would veto exactly the filesystem writes those sanctioned lanes exist
    /// to make (``…error: Image or device mount rejected``). Each value is the exact codex
    /// ``--sandbox`` vocabulary; a wrapping OS containment can restate it.
    /// </summary>
    public string CodexSandbox { get; set; } = "bypass";
}

using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding;

/// <summary>
/// Configuration for the coding harness.
/// </summary>
public sealed class CodingOptions
{
    /// <summary>
    /// Configuration section name the options bind from; permission entries surface to the model
    /// under the same prefix, as Coding:Permissions:Deny.
    /// </summary>
    public const string SectionName = "Coding";

    /// <summary>
    /// Opt-in fallback lane discovery settings. The API binds this into the
    /// runtime-orchestration resolver; leaving it off keeps committed colony
    /// definitions as the only execution-lane source.
    /// </summary>
    public CodingFallbackDiscoveryOptions FallbackDiscovery { get; set; } = new();

    /// <summary>
    /// True when instruction roots come from <see cref="ICodingWorkspaceResolver"/>
    /// rather than this static options object. Root/git paths are still derived before
    /// every turn, but additional instructions, file limits and hook input remain the
    /// configured baseline and must not appear to have become dynamic.
    /// </summary>
    public bool InstructionsFromWorkspaceResolver { get; set; }

    /// <summary>
    /// Absolute path to the git executable. Required for repo detection.
    /// </summary>
    public string GitExecutable { get; set; } = "/usr/bin/git";

    /// <summary>
    /// Absolute path to the home repository the harness targets.
    /// </summary>
    public string RepositoryRoot { get; set; }

    /// <summary>
    /// Profile name for the coding assistant.
    /// </summary>
    public string ProfileName { get; set; } = "Swarm Coding Assistant";

    /// <summary>
    /// Profile ID. Must be set explicitly by the host.
    /// </summary>
    public System.Guid ProfileId { get; set; }

    /// <summary>
    /// Additional instructions to append to the coding system prompt.
    /// </summary>
    public string AdditionalInstructions { get; set; } = "";

    /// <summary>
    /// Repository instruction file names inspected from each local root.
    /// </summary>
    public List<string> InstructionFileNames { get; set; } =
    [
        "AGENTS.md",
        "CLAUDE.md",
        ".cursorrules"
    ];

    /// <summary>
    /// Maximum characters included per instruction file.
    /// </summary>
    public int MaxInstructionCharacters { get; set; } = 12_000;

    /// <summary>
    /// Coding tool ids allowed for this turn. Empty means take the whole turn-admissible
    /// coding surface ("anything up to 100 percent"; spend posture only narrows monetary
    /// power tools); a non-empty list is the operator's explicit scope.
    /// </summary>
    public List<string> EnabledToolIds { get; set; } = [];

    /// <summary>
    /// Maximum tool iterations per turn.
    /// </summary>
    public int MaxIterations { get; set; } = 20;

    /// <summary>
    /// Consecutive iterations that execute only repository-read tools before the
    /// harness requires a mutation or decline. Prevents exploration loops.
    /// </summary>
    public int NoProgressReadLimit { get; set; } = 3;

    /// <summary>
    /// Elapsed-time circuit breaker for one conversation. Once the elapsed duration
    /// reaches this value before starting another turn, the harness cancels the
    /// provider, walking arm, native-agent process and tool subprocesses through the
    /// existing cancellation tokens, then records a distinct hard-timeout failure.
    /// </summary>
    public TimeSpan HardTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Consecutive identical repository-read calls before the harness stops
    /// delegating that exact call and lets the model choose another path or a
    /// completion/decline instead of waiting for the elapsed-time breaker.
    /// </summary>
    public int RepeatedCallLimit { get; set; } = 3;

    /// <summary>
    /// Same-signature blocked/declined attempts in one conversation before the harness
    /// appends a non-blocking reason-preserving suggestion. Review may rejoin; this is
    /// observability rather than authority.
    /// </summary>
    public int StuckAfterBlockedCalls { get; set; } = 3;

    /// <summary>
    /// Typed attachment accuracy and size limits. Redacted snapshots are truncated
    /// first, and the repository root is never exposed.
    /// </summary>
    public CodingAttachmentOptions AttachmentLimits { get; set; } = new();

    /// <summary>
    /// Optional native coding agents. The default is deliberately conservative:
    /// a host must explicitly select Codex or Claude and provide an authorized
    /// local MCP server that satisfies that provider's contract.
    /// </summary>
    public NativeAgentOptions NativeAgents { get; set; } = new();

    /// <summary>
    /// Server-owned continuous-turn limits. Defaults are unlimited so a routed turn
    /// keeps running until its own completion; setting a value makes that bound hard.
    /// </summary>
    public CodingExecutionLimits ExecutionLimits { get; set; } = new();

    /// <summary>
    /// Repository-owned acceptance joined through <see cref="ICodingWorkspaceResolver"/>.
    /// Commands are not inferred from a task string and are argv-only when run.
    /// </summary>
    public CodingAcceptanceOptions Acceptance { get; set; } = new();

    /// <summary>
    /// Upper bound (Unicode scalar values) on caller-supplied native-handoff text before
    /// it becomes a child-process argument or enters the assignment envelope. A native
    /// lane is a second agent, not a transcript dump.
    /// </summary>
    public int MaxNativeHandoffCharacters { get; set; } = 262_144;

    /// <summary>
    /// The context injectors (keyed <c>IContextInjector</c> services) a turn on an API lane runs, in
    /// host-declared order; each adds its text to the turn's message in a block tagged with its name.
    /// Instruction roots are in the system prompt independently.
    /// </summary>
    public List<string> AdditionalInjectorNames { get; set; } = [];

    /// <summary>
    /// The context injectors a turn on a native lane runs, in host-declared order, as
    /// <see cref="AdditionalInjectorNames"/> are for API lanes.
    /// </summary>
    public List<string> NativeLaneInjectorNames { get; set; } = [];

    /// <summary>
    /// Upper bound on the host-supplied native-lane context block. Separate from the
    /// native-handoff limit so a larger handoff does not license unbounded instructions.
    /// </summary>
    public int MaxNativeHostContextCharacters { get; set; } = 262_144;

    /// <summary>
    /// The shared context engine (<c>Coding:ContextEngine</c>).
    /// </summary>
    public Context.CodingContextEngineOptions ContextEngine { get; set; } = new();

    /// <summary>
    /// Model-initiated repo-scoped memory. Off by default: an explicit host switch,
    /// entries only land under the repository's canonical invocation context, and
    /// nothing is ever auto-watched.
    /// </summary>
    public RepoMemoryOptions RepoMemory { get; set; } = new();

    /// <summary>
    /// Turn permission rules (ask/deny first; allow only suppresses a matched ask). Empty
    /// by default.
    /// </summary>
    public CodingPermissionRules Permissions { get; set; } = new();

    /// <summary>
    /// Additional user-authored extension directories (hooks.json, commands, skills).
    /// </summary>
    public string UserExtensionsDirectory { get; set; } = "";

    /// <summary>
    /// Lifecycle hook configuration (stop-block cap, per-event timeout, stop hook).
    /// </summary>
    public CodingHooksOptions Hooks { get; set; } = new();

    /// <summary>
    /// Turn-boundary checkpoints: the pre-mutation baseline and the per-turn audit trail.
    /// </summary>
    public TurnCheckpointOptions Checkpoints { get; set; } = new();
}

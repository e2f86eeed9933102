using SydeTor.Agent.Runtime;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;

namespace SydeTor.Coding.Routing;

/// <summary>
/// One coding turn as the orchestrator receives it: the message, the conversation, the lane or
/// route it asks for, and the policy it runs under.
/// </summary>
public sealed record CodingTurnRequest
{
    public required string ConversationId { get; init; }

    /// <summary>The text the lane is sent; hooks, mentions and framing may have changed it.</summary>
    public required string UserMessage { get; init; }

    /// <summary>What the person actually wrote, when <see cref="UserMessage"/> differs from it.</summary>
    public string? AuthenticatedOriginalUserMessage { get; init; }

    /// <summary>Resolved workspace; null lets the orchestrator resolve it.</summary>
    public CodingWorkspace? Workspace { get; init; }

    /// <summary>Lane to start on; null means the default lane.</summary>
    public string? LaneName { get; init; }

    /// <summary>Model to use on the chosen lane instead of its configured one.</summary>
    public string? ModelOverride { get; init; }

    /// <summary>Whether a refused turn may move to another lane; null follows the lane options.</summary>
    public bool? AllowHandOff { get; init; }

    /// <summary>True when the turn continues earlier work (a goal step) rather than a new request.</summary>
    public bool IsContinuation { get; init; }

    /// <summary>Whether the outcome may be remembered for later lane choices.</summary>
    public bool RememberModelResponses { get; init; } = true;

    /// <summary>Read-only planning turn.</summary>
    public bool PlanMode { get; init; }

    /// <summary>Whether the context engine serves this turn (a side-by-side pane's setting); null leaves it to the settings.</summary>
    public bool? ContextEngineEnabled { get; init; }

    /// <summary>Compact the working context before the model is called.</summary>
    public bool CompactWorkingContextFirst { get; init; }

    /// <summary>Limits for this turn; null uses the configured ones.</summary>
    public CodingExecutionLimits? ExecutionLimits { get; init; }

    /// <summary>Only lanes that run on this computer may take the turn.</summary>
    public bool LocalInferenceOnly { get; init; }

    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = [];

    /// <summary>Provenance values that travel with the turn (trigger, schedule id, agent tools...).</summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>The goal this turn works on, if any.</summary>
    public Guid? GoalId { get; init; }

    /// <summary>The lease of the goal worker running this turn, proving it is the live worker.</summary>
    public string? GoalLeaseToken { get; init; }

    /// <summary>Exact provider the turn must use, when the route is fixed.</summary>
    public string? RouteProvider { get; init; }

    /// <summary>Exact model the turn must use, when the route is fixed.</summary>
    public string? RouteModel { get; init; }

    /// <summary>The turn runs with nobody watching (a schedule tick, an agent).</summary>
    public bool UnattendedAgentTurn { get; init; }

    /// <summary>The editor selection the turn rewrites; its answer is the replacement text.</summary>
    public CodingSelectionEdit? SelectionEdit { get; init; }

    /// <summary>No host tool is offered to the lane for this turn.</summary>
    public bool HostToolsWithheld { get; init; }

    /// <summary>Who the turn speaks for; null when the caller set no scope.</summary>
    public AgentCommunicationScope? CommunicationScope { get; init; }

    /// <summary>What the turn's tool calls may do without asking; null runs them under the configured mode.</summary>
    public CodingPermissionPolicy? Permissions { get; init; }

    /// <summary>End the turn at a refusal instead of handing it on.</summary>
    public bool StopOnRefusal { get; init; }

    /// <summary>Hand-off tries the lanes on this computer before the others.</summary>
    public bool PreferLocalFallbacks { get; init; }

    /// <summary>Do not fall back to another route when the chosen one fails.</summary>
    public bool DisableRouteFallback { get; init; }

    /// <summary>A completion with no change to the workspace counts as a defect.</summary>
    public bool RequireWorkspaceChange { get; init; }

    /// <summary>
    /// Gate for working-context sources: given the tool-call ids a continuation cites, says whether
    /// they may be used. Null trusts none.
    /// </summary>
    public Func<IReadOnlyList<string>, CancellationToken, Task<bool>>? ValidateWorkingContextSourceCallsAsync { get; init; }
}

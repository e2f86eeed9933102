using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// One event of a running turn, streamed from the lane to the renderer in order. Every event
/// names the turn it belongs to.
/// </summary>
public abstract record TurnEvent(string TurnId);

/// <summary>The turn began on a provider and model.</summary>
public sealed record TurnStarted(string TurnId, string Provider, string Model) : TurnEvent(TurnId);

/// <summary>A piece of answer text.</summary>
public sealed record TextChunk(string TurnId, string Delta) : TurnEvent(TurnId);

/// <summary>A piece of the model's visible reasoning.</summary>
public sealed record ReasoningChunk(string TurnId, string Delta) : TurnEvent(TurnId);

/// <summary>A tool call began with its full input.</summary>
public sealed record ToolCallStarted(string TurnId, string ToolCallId, string ToolName, JsonObject Input)
    : TurnEvent(TurnId)
{
    /// <summary>What the call may change, when the lane knows it.</summary>
    public ToolSideEffect? SideEffect { get; init; }
}

/// <summary>A fragment of a tool call's input JSON while the model is still writing it.</summary>
public sealed record ToolCallInputDelta(string TurnId, string ToolCallId, string JsonFragment) : TurnEvent(TurnId);

/// <summary>A tool call finished; <paramref name="Result"/> is its text or error.</summary>
public sealed record ToolCallCompleted(
    string TurnId, string ToolCallId, string ToolName, string Result, bool IsError, TimeSpan Elapsed)
    : TurnEvent(TurnId)
{
    /// <summary>What the call may have changed, when the lane knows it.</summary>
    public ToolSideEffect? SideEffect { get; init; }
}

/// <summary>Tokens one model call used, and its cost when known.</summary>
public sealed record TurnUsageReported(
    string TurnId, string Provider, string Model, long InputTokens, long OutputTokens)
    : TurnEvent(TurnId)
{
    /// <summary>Cost in US dollars, when the provider's price is known.</summary>
    public decimal? CostUsd { get; init; }

    /// <summary>True when the counts are estimated rather than reported by the provider.</summary>
    public bool Estimated { get; init; }
}

/// <summary>
/// The turn ended. <paramref name="Aborted"/> marks a cancelled turn; <paramref name="Error"/> a
/// failed one, with the provider's own words in <paramref name="ErrorMessage"/>, the kind of
/// failure, whether trying again may help, and what the person can do about it.
/// </summary>
public sealed record TurnCompleted(
    string TurnId,
    bool Aborted = false,
    string? Error = null,
    string? ErrorMessage = null,
    LlmFailureCategory? Category = null,
    LlmFailureRetryability? Retryability = null,
    string? Remediation = null) : TurnEvent(TurnId)
{
    /// <summary>The final answer, when the lane reports it apart from the streamed text.</summary>
    public string? FinalText { get; init; }

    /// <summary>True when <see cref="FinalText"/> replaces what was streamed rather than repeating it.</summary>
    public bool ReplacesStreamedText { get; init; }

    public TimeSpan Duration { get; init; }
}

/// <summary>The turn failed outside the model: a message for the person and optional details.</summary>
public sealed record TurnErrored(string TurnId, string Message, string? Details = null) : TurnEvent(TurnId);

/// <summary>A turn is about to start on an agent surface.</summary>
public sealed record TurnStartingEvent(string TurnId, TurnStartingEvent.AgentSurfaceKind Surface) : TurnEvent(TurnId)
{
    /// <summary>Where the agent runs: a chat conversation or a coding session.</summary>
    public enum AgentSurfaceKind
    {
        Chat,
        Code
    }
}

/// <summary>The turn was given up without an answer, with the reason.</summary>
public sealed record TurnAbandoned(string TurnId, string Reason) : TurnEvent(TurnId);

using SydeTor.Abstractions.Tools;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// One tool the agent can call: its id, what it costs and changes, and the typed handler behind
/// <see cref="Invoke"/>. The input arrives already deserialized to <see cref="InputType"/>.
/// </summary>
public sealed record ToolDescriptor
{
    public required string ToolId { get; init; }

    /// <summary>The family the tool belongs to ("primitive", "apps", "goal-email"...).</summary>
    public required string ProtocolBoundary { get; init; }

    public required string Description { get; init; }
    public ToolCostClass Cost { get; init; }
    public ToolSideEffect SideEffect { get; init; }

    /// <summary>Decides the side effect from the input, when it depends on it; null uses <see cref="SideEffect"/>.</summary>
    public Func<object, ToolSideEffect>? ResolveSideEffect { get; init; }

    public ToolDataAccessClass DataAccess { get; init; }
    public required Type InputType { get; init; }

    /// <summary>The input's own JSON schema (an MCP server's tool), when <see cref="InputType"/> does not describe it.</summary>
    public System.Text.Json.JsonElement? InputSchema { get; init; }
    public required Type OutputType { get; init; }

    /// <summary>Runs the tool on an input of <see cref="InputType"/> and returns its output.</summary>
    public required Func<object, CancellationToken, Task<object?>> Invoke { get; init; }

    /// <summary>Other names and words a search for the tool matches.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>The call may run for long; its output is reported as progress.</summary>
    public bool LongRunning { get; init; }

    /// <summary>Running the call twice with one input has the effect of running it once.</summary>
    public bool Idempotent { get; init; }

    /// <summary>The deadline a call gets when its input names none; null waits for the call.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>The permission a call needs before it runs; null for none.</summary>
    public ToolApproval? Approval { get; init; }

    /// <summary>The side effect of one call with this input.</summary>
    public ToolSideEffect EffectiveSideEffect(object input) => ResolveSideEffect?.Invoke(input) ?? SideEffect;

    /// <summary>Builds a descriptor around a typed handler.</summary>
    public static ToolDescriptor Create<TInput, TOutput>(
        string id,
        string protocolBoundary,
        string description,
        ToolCostClass cost,
        ToolSideEffect sideEffect,
        Func<TInput, CancellationToken, Task<TOutput>> handler,
        IReadOnlyList<string>? tags = null,
        Func<TInput, ToolSideEffect>? resolveSideEffect = null,
        TimeSpan? timeout = null,
        ToolDataAccessClass dataAccess = ToolDataAccessClass.None,
        bool longRunning = false,
        bool idempotent = false,
        ToolApproval? approval = null) => new()
    {
        ToolId = id,
        ProtocolBoundary = protocolBoundary,
        Description = description,
        Cost = cost,
        SideEffect = sideEffect,
        ResolveSideEffect = resolveSideEffect is null ? null : input => resolveSideEffect((TInput)input),
        DataAccess = dataAccess,
        InputType = typeof(TInput),
        OutputType = typeof(TOutput),
        Invoke = async (input, ct) => await handler((TInput)input, ct).ConfigureAwait(false),
        Tags = tags ?? [],
        LongRunning = longRunning,
        Idempotent = idempotent,
        Timeout = timeout,
        Approval = approval
    };
}

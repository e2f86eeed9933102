using SydeTor.Agent.Procedures;

namespace SydeTor.Coding.Projects;

/// <summary>One verified setup of a checkout.</summary>
/// <param name="Id">The setup's id.</param>
/// <param name="VerifiedAt">When it was verified.</param>
/// <param name="Compatible">Whether it still fits the checkout's commands, toolchain and permissions.</param>
/// <param name="Commands">The candidate ids it runs, in order.</param>
public sealed record CheckoutPreparationRevision(Guid Id, DateTimeOffset VerifiedAt, bool Compatible, IReadOnlyList<string> Commands)
{
    public AgentProcedurePlannerRoute? StartingRoute { get; init; }

    public AgentProcedurePlannerRoute? ActualRoute { get; init; }
}

/// <summary>A command whose run was interrupted, so its result must be inspected first.</summary>
/// <param name="Label">The command's name.</param>
/// <param name="InvocationId">The run's invocation.</param>
/// <param name="CommandRunId">The background shell running it, when there still is one.</param>
public sealed record CheckoutPreparationPendingCommand(string Label, Guid InvocationId, string? CommandRunId = null);

/// <summary>
/// The preparation of a checkout: its version (every change names it), the verified setups, the one in use,
/// and an interrupted command that needs inspection before anything else.
/// </summary>
public sealed record CheckoutPreparationState(
    long Version,
    Guid? ActiveRevisionId,
    IReadOnlyList<CheckoutPreparationRevision> Revisions,
    CheckoutPreparationPendingCommand? PendingCommand)
{
    public bool NeedsInspection => PendingCommand is not null;

    /// <summary>The current or last run, filled in by the owner that tracks runs.</summary>
    public CheckoutPreparationActivity? Activity { get; init; }
}

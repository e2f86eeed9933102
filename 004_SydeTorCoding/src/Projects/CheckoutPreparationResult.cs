using SydeTor.Agent.Procedures;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Projects;

/// <summary>How a preparation run ended.</summary>
/// <param name="Replayed">True when a verified setup was reused instead of planning again.</param>
/// <param name="Evidence">The test evidence of its test command, when one ran.</param>
public sealed record CheckoutPreparationResult(bool Replayed, CodingTestEvidence? Evidence)
{
    /// <summary>The verified setup the run recorded or reused.</summary>
    public Guid? RevisionId { get; init; }

    public AgentProcedurePlannerRoute? StartingRoute { get; init; }

    public AgentProcedurePlannerRoute? ActualRoute { get; init; }
}

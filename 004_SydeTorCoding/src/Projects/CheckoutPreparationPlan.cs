using SydeTor.Agent.Procedures;

namespace SydeTor.Coding.Projects;

/// <summary>The commands a preparation runs, in order (candidate ids), and the routes that planned them.</summary>
public sealed record CheckoutPreparationPlan(
    IReadOnlyList<string> Commands,
    AgentProcedurePlannerRoute? StartingRoute,
    AgentProcedurePlannerRoute? ActualRoute);

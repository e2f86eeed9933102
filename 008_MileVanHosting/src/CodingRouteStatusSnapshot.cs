using SydeTor.Coding.Agents;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// The route state of one coding task as the route status, the change review and the task endpoint
/// show it: the lane and model a turn starts on, the lanes on offer, where a declined request would go,
/// and the routes the task's turns were seen on.
/// </summary>
/// <param name="StartingLane">The lane a new turn starts on, or null when no lane is configured.</param>
/// <param name="StartingModel">The model that lane starts with.</param>
/// <param name="Options">The configured lanes a turn can be routed to.</param>
/// <param name="Fallback">Where a declined request would go.</param>
/// <param name="SelectedRoute">The route last selected for a turn, or null before any.</param>
/// <param name="ReportedRoute">The route the provider last reported, or null.</param>
/// <param name="RouteHistory">The recent route observations, oldest first.</param>
/// <param name="DisplayNames">Friendly labels of providers, by lane where one applies.</param>
/// <param name="IsRunning">Whether a turn is running.</param>
/// <param name="HasRun">Whether the task has started a job.</param>
/// <param name="ReportedCostUsd">The cost the providers reported for the job, when they did.</param>
public sealed record CodingRouteStatusSnapshot(
    CodingLane? StartingLane,
    string? StartingModel,
    IReadOnlyList<CodingLane> Options,
    CodingRefusalFallback Fallback,
    AgentModelRoute? SelectedRoute,
    AgentModelRoute? ReportedRoute,
    IReadOnlyList<AgentModelRoute> RouteHistory,
    IReadOnlyList<CodingProviderDisplayName> DisplayNames,
    bool IsRunning,
    bool HasRun,
    decimal? ReportedCostUsd);

/// <summary>A friendly label for a provider id, on one lane or (when the lane is null) wherever it is used.</summary>
public sealed record CodingProviderDisplayName(string ProviderId, string? LaneName, string Label);

using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Agents;

/// <summary>One route (lane, provider, model) seen carrying an agent's work, and when.</summary>
/// <param name="Lane">The lane's name, when known.</param>
/// <param name="Provider">The provider behind the lane, when known.</param>
/// <param name="Model">The model, when known.</param>
/// <param name="Location">Where the model runs, as far as the lane tells.</param>
/// <param name="ObservedUtc">When the route was seen.</param>
/// <param name="Origin">How the route came to be known, e.g. "Selected for a turn".</param>
public sealed record AgentModelRoute(
    string? Lane,
    string? Provider,
    string? Model,
    CodingModelLocation Location,
    DateTime ObservedUtc,
    string Origin);

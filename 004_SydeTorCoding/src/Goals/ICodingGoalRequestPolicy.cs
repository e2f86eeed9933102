using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>The host's rules for a goal's turns: permissions, prompt and route, applied before each attempt.</summary>
public interface ICodingGoalRequestPolicy
{
    /// <summary>The request that an attempt of the goal sends.</summary>
    Task<CodingTurnRequest> PrepareAsync(CodingTurnRequest request, CancellationToken ct = default);
}

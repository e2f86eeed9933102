using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>Adds the host's operating rules to a goal turn's prompt; the goal policy takes only the message it returns.</summary>
public interface ICodingGoalRequestEnricher
{
    /// <summary>The request with its message enriched.</summary>
    Task<CodingTurnRequest> EnrichAsync(CodingTurnRequest request, CancellationToken ct = default);
}

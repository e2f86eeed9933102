using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>The one route a goal's turns and its verification must use.</summary>
/// <param name="Provider">The provider.</param>
/// <param name="Model">The model.</param>
/// <param name="AcceptanceProvenance">Why the route is pinned, recorded with the verdict.</param>
/// <param name="UseProviderInvocationBudget">Whether calls count against the provider's invocation budget.</param>
public sealed record CodingGoalRouteRestriction(string Provider, string Model, string? AcceptanceProvenance = null,
    bool UseProviderInvocationBudget = false);

/// <summary>Pins a goal to one route (for instance the account that owns it).</summary>
public interface ICodingGoalRouteRestriction
{
    /// <summary>The route <paramref name="request"/> must use; <c>null</c> when this restriction does not apply.</summary>
    Task<CodingGoalRouteRestriction?> ResolveAsync(CodingTurnRequest request, CancellationToken ct = default);
}

/// <summary>Applies a route restriction to a goal turn.</summary>
public static class CodingGoalRouteRestrictionPolicy
{
    /// <summary>The request fixed to the restriction's provider and model, with no hand-off or fallback to another route.</summary>
    public static CodingTurnRequest Apply(CodingTurnRequest request, CodingGoalRouteRestriction restriction) => request with
    {
        RouteProvider = restriction.Provider,
        RouteModel = restriction.Model,
        ModelOverride = restriction.Model,
        AllowHandOff = false,
        DisableRouteFallback = true,
    };
}

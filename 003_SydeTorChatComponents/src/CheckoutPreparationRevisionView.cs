namespace SydeTor.Chat.Components;

/// <summary>One verified setup of a checkout.</summary>
/// <param name="Id">The setup's id.</param>
/// <param name="VerifiedAt">When it was verified.</param>
/// <param name="Compatible">Whether it can still be used for the checkout as it is.</param>
public sealed record CheckoutPreparationRevisionView(Guid Id, DateTimeOffset VerifiedAt, bool Compatible)
{
    /// <summary>The route first chosen to plan it; either route may be null.</summary>
    public CheckoutPreparationRouteView? StartingRoute { get; init; }

    /// <summary>The route that planned it.</summary>
    public CheckoutPreparationRouteView? ActualRoute { get; init; }
}

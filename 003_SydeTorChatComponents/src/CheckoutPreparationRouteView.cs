/*
 * Immutable record naming the lane, provider and model of a route.
 */
namespace SydeTor.Chat.Components;

public sealed record CheckoutPreparationRouteView(
    string Lane,
    string Provider,
    string Model);

/*
 * Immutable outcome of a checkout preparation with pass and skip counts; both routes are optional,
 * set through initializers.
 */
namespace SydeTor.Chat.Components;

public sealed record CheckoutPreparationResultView(
    bool Replayed,
    string ReportKind,
    int Passed,
    int Skipped)
{
    public CheckoutPreparationRouteView? StartingRoute { get; init; }
    public CheckoutPreparationRouteView? ActualRoute { get; init; }
}

namespace SydeTor.Chat.Components;

/// <summary>
/// The preparation state of a work checkout: its version (which every change must name), the
/// verified setups and whether the last command needs inspection first.
/// </summary>
/// <param name="Version">Changes only apply while this is still the current version.</param>
/// <param name="ActiveRevisionId">The setup in use, if any.</param>
/// <param name="NeedsInspection">Whether an interrupted setup must be inspected before anything else.</param>
/// <param name="CanInspect">Whether saved evidence allows inspecting without rerunning.</param>
/// <param name="PendingCommand">The command to inspect, when known.</param>
/// <param name="Revisions">The verified setups.</param>
/// <param name="Activity">The current or last run, if any.</param>
public sealed record CheckoutPreparationView(
    long Version,
    Guid? ActiveRevisionId,
    bool NeedsInspection,
    bool CanInspect,
    CheckoutPreparationPendingCommandView? PendingCommand,
    IReadOnlyList<CheckoutPreparationRevisionView> Revisions,
    CheckoutPreparationActivityView? Activity);

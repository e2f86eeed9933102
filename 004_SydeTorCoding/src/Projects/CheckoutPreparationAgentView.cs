namespace SydeTor.Coding.Projects;

/// <summary>What an agent sees of a checkout's preparation.</summary>
/// <param name="Version">The version a run must name.</param>
/// <param name="Prepared">Whether a compatible verified setup is in use.</param>
/// <param name="NeedsInspection">Whether an interrupted command must be inspected first.</param>
/// <param name="Choices">The saved commands a run may use.</param>
public sealed record CheckoutPreparationAgentView(
    long Version,
    bool Prepared,
    bool NeedsInspection,
    IReadOnlyList<CheckoutPreparationChoice> Choices);

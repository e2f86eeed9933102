namespace MileVan.Hosting.Goals;

/// <summary>
/// Returns the ordered event log of a goal, resuming after a sequence number.
/// Stable name for the external tool the Hermes bridge projects as <c>swarm.code.goals.read</c>.
/// </summary>
/// <param name="AfterSequence">Returns only events past this sequence; defaults to the whole log.</param>
public sealed record GoalReadInput(long AfterSequence = 0);

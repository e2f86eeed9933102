namespace SydeTor.Coding.Routing;

/// <summary>The order in which a turn moves from lane to lane.</summary>
public static class CodingRoutingPolicy
{
    /// <summary>
    /// The lanes a turn is handed to after <paramref name="tried"/> ended with <paramref name="outcome"/>:
    /// every lane not yet tried, by priority, with the lanes
    /// preferred on decline first after a refusal.
    /// </summary>
    public static IEnumerable<CodingLane> HandOffCandidates(
        IReadOnlyList<CodingLane> lanes,
        IReadOnlyList<CodingLane> tried,
        LaneOutcomeKind outcome)
    {
        var declined = outcome is LaneOutcomeKind.Refused or LaneOutcomeKind.PartialRefusal;
        return lanes
            .Where(lane => !tried.Any(t => t.Name.Equals(lane.Name, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(lane => declined && lane.PreferOnDecline ? 0 : 1)
            .ThenBy(lane => lane.Priority);
    }
}

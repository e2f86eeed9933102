namespace SydeTor.Coding.Routing;

/// <summary>The lanes a provider picker lists.</summary>
public static class CodingLaneSelections
{
    /// <summary>
    /// One entry per <see cref="CodingLane.SelectionLabel"/>, in the lanes' order: lanes that share a selection group
    /// show once, as the lane named <paramref name="current"/> when it is in the group, else as the group's first lane.
    /// </summary>
    public static IEnumerable<CodingLane> ForPicker(IReadOnlyList<CodingLane> lanes, string? current) =>
        lanes.GroupBy(l => l.SelectionLabel, StringComparer.Ordinal)
            .Select(group => group.FirstOrDefault(l => l.Name == current) ?? group.First());
}

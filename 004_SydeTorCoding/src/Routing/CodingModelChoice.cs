namespace SydeTor.Coding.Routing;

/// <summary>
/// A provider route and model that the person picked for a piece of work (the build picker of My Apps).
/// </summary>
/// <param name="Lane">The name of the chosen lane.</param>
/// <param name="Model">The model to run on that lane; blank keeps the lane's own model.</param>
public sealed record CodingModelChoice(string Lane, string Model)
{
    /// <summary>The chosen lane among <paramref name="lanes"/>, carrying the chosen model.</summary>
    /// <exception cref="InvalidOperationException">No lane of that name is configured.</exception>
    public CodingLane Resolve(IReadOnlyList<CodingLane> lanes)
    {
        var lane = lanes.FirstOrDefault(l => string.Equals(l.Name, Lane, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"The provider '{Lane}' is no longer configured. Choose another one.");
        return string.IsNullOrWhiteSpace(Model) ? lane : lane with { Model = Model.Trim() };
    }
}

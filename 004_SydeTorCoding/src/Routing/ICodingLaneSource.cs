namespace SydeTor.Coding.Routing;

/// <summary>The lanes a turn may use, with the default lane and the hand-off settings they were read with.</summary>
public sealed record CodingLaneSet(
    IReadOnlyList<CodingLane> Lanes,
    string? DefaultLane = null,
    bool HandOffOnRefusal = true,
    int MaxLanesPerRequest = 3)
{
    public static CodingLaneSet Empty { get; } = new([]);

    /// <summary>The scope lane health is tracked in for this set (for example a profile), or null for the process-wide scope.</summary>
    public string? HealthScope { get; init; }

    /// <summary>The configured lanes as they stand in <paramref name="options"/>.</summary>
    public static CodingLaneSet From(CodingLaneOptions options)
        => new([.. options.Lanes], options.DefaultLane, options.HandOffOnRefusal, options.MaxLanesPerRequest);

    /// <summary>The lane named <paramref name="name"/> (ignoring case), or null.</summary>
    public CodingLane? Find(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : Lanes.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The named lane (null when no lane has the name); with no name, the default lane, else the first lane.</summary>
    public CodingLane? Resolve(string? name) => string.IsNullOrWhiteSpace(name) ? Find(DefaultLane) ?? Lanes.FirstOrDefault() : Find(name);
}

/// <summary>Where turns get their lanes: the configured ones, refreshed with what is installed.</summary>
public interface ICodingLaneSource
{
    /// <summary>The lanes known now, without waiting for a refresh.</summary>
    CodingLaneSet GetLanes();

    /// <summary>The lanes a new turn of <paramref name="conversationId"/> is admitted with.</summary>
    ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default);

    /// <summary>The lanes after refreshing what is installed.</summary>
    ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default);
}

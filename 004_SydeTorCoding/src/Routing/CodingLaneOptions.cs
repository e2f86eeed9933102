namespace SydeTor.Coding.Routing;

/// <summary>The configured lanes (CodingLanes) and how a turn moves between them.</summary>
public sealed class CodingLaneOptions
{
    /// <summary>Configuration section the options bind from.</summary>
    public const string SectionName = "CodingLanes";

    /// <summary>Every lane, in no particular order; <see cref="CodingLane.Priority"/> orders them.</summary>
    public List<CodingLane> Lanes { get; set; } = [];

    /// <summary>Lane used when a request names none; null means the lowest priority lane.</summary>
    public string? DefaultLane { get; set; }

    /// <summary>Whether a refused request is handed to the next lane.</summary>
    public bool HandOffOnRefusal { get; set; } = true;

    /// <summary>How many lanes one request may try before it reports the lanes exhausted.</summary>
    public int MaxLanesPerRequest { get; set; } = 3;

    /// <summary>True when the lanes were generated from detected providers rather than configured.</summary>
    public bool AutoSeeded { get; set; }
}

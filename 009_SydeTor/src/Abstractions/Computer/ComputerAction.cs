namespace SydeTor.Abstractions.Computer;

/// <summary>
/// One input on a computer surface: click, double_click, move, drag, type, wait, scroll, keypress
/// or screenshot. Coordinates are screenshot pixels of the observation the action targets.
/// </summary>
public sealed record ComputerAction(string Type)
{
    public double? X { get; init; }
    public double? Y { get; init; }

    /// <summary>left (the default), right, middle or wheel.</summary>
    public string? Button { get; init; }

    public string? Text { get; init; }
    public IReadOnlyList<string> Keys { get; init; } = [];

    /// <summary>The points of a drag, from the press to the release.</summary>
    public IReadOnlyList<ComputerPoint> Path { get; init; } = [];

    public double ScrollX { get; init; }
    public double ScrollY { get; init; }
    public int WaitMilliseconds { get; init; }
}

/// <summary>A point in screenshot pixels.</summary>
public sealed record ComputerPoint(double X, double Y);

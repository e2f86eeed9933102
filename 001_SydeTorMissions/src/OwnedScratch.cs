namespace SydeTor.Missions;

/// <summary>How scratch checkout paths are compared: case-insensitively where the file system usually is (Windows, macOS).</summary>
public static class OwnedScratch
{
    /// <summary>The comparison for two absolute scratch paths.</summary>
    public static StringComparison PathComparison { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Status of a milevan rebuild/relaunch, written to <c>Data/run/relaunch.json</c>. Because the
/// relaunched process is a *new* milevan (which kills the old one), the new process is the
/// one to record the result -- the originating chat writes a pending entry before relaunching.
/// </summary>
public sealed record RelaunchStatus(
    DateTime StartedUtc, IReadOnlyList<string> Merged, string Command, int? BuildExitCode, DateTime? FinishedUtc, string LogPath)
{
    /// <summary>
    /// Pending while neither the exit code nor the finish time is recorded; setting either one ends
    /// it, even without the other.
    /// </summary>
    public bool InProgress => BuildExitCode is null && FinishedUtc is null;
}

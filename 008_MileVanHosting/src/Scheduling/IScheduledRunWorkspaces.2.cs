namespace MileVan.Hosting.Scheduling;

/// <summary>
/// Hands each scheduled session run the working tree it executes in
/// (<c>milevan-session-automation</c>, "Per-run working directory").
/// </summary>
public interface IScheduledRunWorkspaces
{
    /// <summary>
    /// The workspace for this run of the schedule's thread.
    /// </summary>
    Task<ScheduledRunnerLease> AcquireAsync(string repositoryRoot, string sessionId, CancellationToken ct);
}

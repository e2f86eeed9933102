using SydeTor.Missions;

namespace MileVan.Hosting.Scheduling;

/// <summary>
/// An owned conversation runner handed out by the scheduler for one
/// occurrence. Release it once the run is done; later releases do nothing.
/// </summary>
public sealed class ScheduledRunnerLease
{
    private Func<ValueTask>? releaseAsync;
    private int released;

    public ScheduledRunnerLease(
        ConversationRunner runner, Func<ValueTask> release)
    {
        this.releaseAsync = release;
        Runner = runner;
    }

    /// <summary>The externally owned runner. Never dispose it directly.</summary>
    public ConversationRunner Runner { get; }

    /// <summary>Releases ownership of the runner; only the first call has an effect.</summary>
    public ValueTask ReleaseAsync()
    {
        // Exchange lets only one caller, even among concurrent ones, see 0 and run the release.
        if (Interlocked.Exchange(ref released, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }
        // Set in the constructor and run at most once; every later call gets a completed task.
        return releaseAsync!();
    }
}

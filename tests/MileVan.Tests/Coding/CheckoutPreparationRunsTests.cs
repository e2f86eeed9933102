/*
 * Checks the one-run-at-a-time tracker for checkout preparation. A started run's published
 * progress is stamped with the run id and directory, and a second start is refused while a run is
 * active. Stopping needs the matching id and cancels the run. A later start on the same directory
 * is accepted and ends completed.
 */
using SydeTor.Coding.Projects;

namespace MileVan.Tests.Coding;

public sealed class CheckoutPreparationRunsTests
{
    [Fact]
    public async Task One_run_at_a_time_reports_its_steps_and_stops_when_named()
    {
        var runs = new CheckoutPreparationRuns();
        var stepped = new TaskCompletionSource();
        // The body publishes one step, signals, then waits forever on the cancel token, so the run
        // stays active until stopped.
        var (id, result) = runs.Start("app", CancellationToken.None, async (publish, cancel) =>
        {
            // An empty id and directory are published; the assertion below shows the tracker
            // reports the run's own id and "app" instead.
            publish(new CheckoutPreparationActivity(Guid.Empty, "", "running", 1, 2, "Building.", null));
            stepped.SetResult();
            await Task.Delay(Timeout.Infinite, cancel);
            return new CheckoutPreparationResult(false, null);
        });
        await stepped.Task;

        Assert.Equal((id, "app", "running", 1), (runs.Activity!.RunId, runs.Activity.RelativeDirectory, runs.Activity.Phase, runs.Activity.Step));
        Assert.Throws<InvalidOperationException>(() => runs.Start("app", CancellationToken.None, (_, _) => Task.FromResult(new CheckoutPreparationResult(true, null))));
        // Stopping with an id that is not the active run's throws.
        Assert.Throws<InvalidOperationException>(() => runs.Stop(Guid.NewGuid()));
        runs.Stop(id);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => result);
        Assert.Equal("stopped", runs.Activity!.Phase);

        // With the stopped run finished, a new start is accepted and reported as replayed.
        var (_, next) = runs.Start("app", CancellationToken.None, (_, _) => Task.FromResult(new CheckoutPreparationResult(true, null)));
        Assert.True((await next).Replayed);
        Assert.Equal("completed", runs.Activity!.Phase);
    }
}

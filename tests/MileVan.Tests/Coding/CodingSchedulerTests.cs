/*
 * Checks the coding scheduler against a JSON file store and a fake run host. Run-now starts a run
 * once and refuses a second while it is in flight. When the host's run ends, its outcome, note,
 * session id and next due time are saved. A second store over the same folder reads back what
 * reached disk. A bad cron recurrence is refused with a reason.
 */
using SydeTor.Coding.Scheduling;

namespace MileVan.Tests.Coding;

public sealed class CodingSchedulerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("schedules-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The handle's completion is the Run source, so the scheduled run stays in flight until the
    /// test calls SetResult.
    /// </summary>
    private sealed class Host : IScheduledRunHost
    {
        public TaskCompletionSource<ScheduledRunResult> Run { get; } = new();
        public List<ScheduledRunRequest> Requests { get; } = [];

        public Task<ScheduledRunHandle> StartRunAsync(ScheduledRunRequest request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new ScheduledRunHandle("session-1", Run.Task));
        }
    }

    [Fact]
    public async Task A_run_starts_once_at_a_time_and_its_outcome_and_next_run_are_saved()
    {
        var host = new Host();
        await using var scheduler = new CodingScheduler(new JsonFileCodingScheduleStore(Path.Combine(_root, "store")), host, new());
        var (recurrence, _) = ScheduleRecurrence.Parse("weekdays", "09:30", 0, 0, null);
        var created = await scheduler.CreateAsync(new CodingScheduleEdit { Title = "Nightly", Prompt = "run the tests", RepositoryRoot = _root, Recurrence = recurrence });

        Assert.True((await scheduler.RunNowAsync(created.Id)).Started);
        // The second run-now is refused because the first has not completed.
        Assert.False((await scheduler.RunNowAsync(created.Id)).Started);
        // After the run completes, IsRunning is polled until the scheduler has finished with it,
        // so the saved state is final.
        host.Run.SetResult(new ScheduledRunResult(ScheduleRunOutcome.Failed, "tests failed"));
        while (scheduler.IsRunning(created.Id)) await Task.Delay(10);

        var saved = Assert.Single(await new JsonFileCodingScheduleStore(Path.Combine(_root, "store")).ListAsync());
        Assert.Equal((ScheduleRunOutcome.Failed, "tests failed", "session-1"), (saved.Run.LastOutcome, saved.Run.LastNote, saved.Run.LastSessionId));
        Assert.Equal("run the tests", Assert.Single(host.Requests).Prompt);
        // The next run is stored in UTC and converted to local time. It must fall on a future
        // weekday at 09:30.
        var next = TimeZoneInfo.ConvertTimeFromUtc(saved.Run.NextRunUtc!.Value, TimeZoneInfo.Local);
        Assert.True(next > DateTime.Now && next.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && next.TimeOfDay == new TimeSpan(9, 30, 0));
    }

    [Fact]
    public void A_bad_cron_expression_is_refused_with_a_reason()
    {
        // The cron kind with "every day" as its expression is refused, with a reason that mentions
        // cron.
        var (recurrence, problem) = ScheduleRecurrence.Parse("cron", "", 0, 0, "every day");
        Assert.Null(recurrence);
        Assert.Contains("cron", problem);
    }
}

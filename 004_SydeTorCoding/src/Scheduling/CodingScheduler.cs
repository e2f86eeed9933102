using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.Scheduling;

/// <summary>How often the scheduler looks for due schedules.</summary>
public sealed class CodingSchedulerOptions
{
    /// <summary>Seconds between looks for due schedules.</summary>
    public int PollSeconds { get; set; } = 30;
}

/// <summary>Whether a run asked for now started: its session, or why it did not.</summary>
public sealed record ScheduledRunStart(bool Started, string? SessionId = null, string? Message = null);

/// <summary>
/// Keeps the schedules and fires them: each enabled schedule whose next run is due is started through the
/// <see cref="IScheduledRunHost"/> (one run per schedule at a time, none while the runtime is being changed),
/// its outcome recorded, and its next run worked out from its recurrence in its time zone. A run cut short by a
/// restart is recorded as interrupted.
/// </summary>
public sealed class CodingScheduler(
    ICodingScheduleStore store,
    IScheduledRunHost host,
    CodingSchedulerOptions options,
    TimeProvider? time = null,
    ILogger<CodingScheduler>? logger = null,
    RuntimeWorkAdmission? runtimeWork = null) : IAsyncDisposable
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, Task> _running = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    /// <summary>Raised after a schedule or its run state changed.</summary>
    public event Action? Changed;

    /// <summary>Runs going on now.</summary>
    public int ActiveRunCount => _running.Count;

    /// <summary>Whether a run of schedule <paramref name="id"/> goes on now.</summary>
    public bool IsRunning(string id) => _running.ContainsKey(id);

    /// <summary>The time zone <paramref name="schedule"/> is read in (the local one when its own is unknown).</summary>
    public TimeZoneInfo ZoneOf(CodingSchedule schedule) =>
        TimeZoneInfo.TryFindSystemTimeZoneById(schedule.TimeZone, out var zone) ? zone : TimeZoneInfo.Local;

    public Task<IReadOnlyList<CodingSchedule>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);

    /// <summary>Saves a new schedule from <paramref name="edit"/> (title, prompt, repository and recurrence are required).</summary>
    public async Task<CodingSchedule> CreateAsync(CodingScheduleEdit edit, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(edit.Title) || string.IsNullOrWhiteSpace(edit.Prompt))
            throw new ArgumentException("Give the schedule a title and an instruction.");
        if (string.IsNullOrWhiteSpace(edit.RepositoryRoot) || !Directory.Exists(edit.RepositoryRoot))
            throw new ArgumentException("Choose a repository folder that exists.");
        var schedule = new CodingSchedule
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = edit.Title.Trim(),
            Prompt = edit.Prompt.Trim(),
            RepositoryRoot = Path.GetFullPath(edit.RepositoryRoot),
            Recurrence = edit.Recurrence ?? throw new ArgumentException("Choose how often the schedule runs."),
            TimeZone = edit.TimeZone ?? TimeZoneInfo.Local.Id,
            Lane = edit.Lane,
            Model = edit.Model,
            Enabled = edit.Enabled ?? true,
            AllowNativeLanes = edit.AllowNativeLanes ?? false,
            LastEditedUtc = Now,
        };
        schedule = schedule with { Run = new() { NextRunUtc = Next(schedule, Now) } };
        await store.CreateAsync(schedule, ct).ConfigureAwait(false);
        Changed?.Invoke();
        return schedule;
    }

    /// <summary>Changes the schedule's definition where <paramref name="edit"/> gives a value; its run state starts afresh.</summary>
    public async Task<CodingSchedule> UpdateAsync(string id, long expectedRevision, CodingScheduleEdit edit, CancellationToken ct = default)
    {
        var updated = await store.UpdateDefinitionAsync(id, expectedRevision, current => current with
        {
            Title = string.IsNullOrWhiteSpace(edit.Title) ? current.Title : edit.Title.Trim(),
            Prompt = string.IsNullOrWhiteSpace(edit.Prompt) ? current.Prompt : edit.Prompt.Trim(),
            RepositoryRoot = string.IsNullOrWhiteSpace(edit.RepositoryRoot) ? current.RepositoryRoot : Path.GetFullPath(edit.RepositoryRoot),
            Recurrence = edit.Recurrence ?? current.Recurrence,
            TimeZone = edit.TimeZone ?? current.TimeZone,
            Lane = edit.Lane ?? current.Lane,
            Model = edit.Model ?? current.Model,
            Enabled = edit.Enabled ?? current.Enabled,
            AllowNativeLanes = edit.AllowNativeLanes ?? current.AllowNativeLanes,
            LastEditedUtc = Now,
        }, ct).ConfigureAwait(false);
        updated = await store.UpdateRunAsync(id, s => s.Run with { NextRunUtc = Next(s, Now) }, ct).ConfigureAwait(false);
        Changed?.Invoke();
        return updated;
    }

    /// <summary>Deletes the schedule at <paramref name="expectedRevision"/>; false when it was not there.</summary>
    public async Task<bool> DeleteAsync(string id, long expectedRevision, CancellationToken ct = default)
    {
        var deleted = await store.DeleteAsync(id, expectedRevision, ct).ConfigureAwait(false);
        Changed?.Invoke();
        return deleted;
    }

    /// <summary>Starts a run of the schedule now, unless one is already going on.</summary>
    public async Task<ScheduledRunStart> RunNowAsync(string id, CancellationToken ct = default) =>
        await FireAsync(await store.GetAsync(id, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>Records runs a restart cut short, then looks for due schedules every <see cref="CodingSchedulerOptions.PollSeconds"/>.</summary>
    public void Start() => _loop ??= Task.Run(async () =>
    {
        try
        {
            foreach (var schedule in await store.ListAsync(_stop.Token).ConfigureAwait(false))
                if (schedule.Run.LastOutcome == ScheduleRunOutcome.Running || schedule.Enabled && schedule.Run.NextRunUtc is null)
                    await store.UpdateRunAsync(schedule.Id, s => s.Run with
                    {
                        LastOutcome = s.Run.LastOutcome == ScheduleRunOutcome.Running ? ScheduleRunOutcome.Interrupted : s.Run.LastOutcome,
                        LastNote = s.Run.LastOutcome == ScheduleRunOutcome.Running ? "The app stopped while this run was going on." : s.Run.LastNote,
                        NextRunUtc = s.Run.NextRunUtc ?? Next(s, Now),
                    }, _stop.Token).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, options.PollSeconds)), _time);
            do
            {
                foreach (var schedule in await store.ListAsync(_stop.Token).ConfigureAwait(false))
                    if (schedule.Enabled && schedule.Run.NextRunUtc <= Now && !IsRunning(schedule.Id))
                        await FireAsync(schedule, _stop.Token).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception error)
        {
            logger?.LogError(error, "The scheduler stopped looking for due schedules.");
        }
    });

    private async Task<ScheduledRunStart> FireAsync(CodingSchedule schedule, CancellationToken ct)
    {
        using var work = runtimeWork?.TryEnter();
        if (runtimeWork is not null && work is null)
            return new(false, Message: "The workspace is being changed; try again in a moment.");
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_running.TryAdd(schedule.Id, gate.Task))
            return new(false, Message: "This schedule is already running.");
        try
        {
            var fired = Now;
            await store.UpdateRunAsync(schedule.Id, s => s.Run with { LastOutcome = ScheduleRunOutcome.Running, LastRunUtc = fired, LastNote = null }, ct).ConfigureAwait(false);
            Changed?.Invoke();
            var handle = await host.StartRunAsync(new ScheduledRunRequest
            {
                ScheduleId = schedule.Id,
                Title = schedule.Title,
                Prompt = schedule.Prompt,
                RepositoryRoot = schedule.RepositoryRoot,
                Lane = schedule.Lane,
                Model = schedule.Model,
                FiredUtc = fired,
                AllowNativeLanes = schedule.AllowNativeLanes,
            }, ct).ConfigureAwait(false);
            await store.UpdateRunAsync(schedule.Id, s => s.Run with { LastSessionId = handle.SessionId }, ct).ConfigureAwait(false);
            _ = FinishAsync(schedule.Id, handle.Completion, gate);
            return new(true, handle.SessionId);
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger?.LogWarning(error, "Schedule {Schedule} could not start.", schedule.Id);
            await FinishAsync(schedule.Id, Task.FromResult(new ScheduledRunResult(ScheduleRunOutcome.Failed, error.Message)), gate).ConfigureAwait(false);
            return new(false, Message: error.Message);
        }
    }

    private async Task FinishAsync(string id, Task<ScheduledRunResult> completion, TaskCompletionSource gate)
    {
        ScheduledRunResult result;
        try { result = await completion.ConfigureAwait(false); }
        catch (Exception error) { result = new(ScheduleRunOutcome.Failed, error.Message); }
        try
        {
            await store.UpdateRunAsync(id, s => s.Run with
            {
                LastOutcome = result.Outcome,
                LastNote = result.Note,
                NextRunUtc = Next(s, Now),
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            // Deleted while it ran: nothing left to record.
        }
        finally
        {
            _running.TryRemove(id, out _);
            gate.TrySetResult();
            Changed?.Invoke();
        }
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    private DateTime? Next(CodingSchedule schedule, DateTime afterUtc) =>
        schedule.Enabled ? schedule.Recurrence.NextUtc(afterUtc, ZoneOf(schedule)) : null;

    /// <summary>Stops looking for due schedules; runs going on are left to their hosts.</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }
}

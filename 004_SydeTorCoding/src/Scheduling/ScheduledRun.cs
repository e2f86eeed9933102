namespace SydeTor.Coding.Scheduling;

/// <summary>One firing of a schedule, as handed to <see cref="IScheduledRunHost.StartRunAsync"/>.</summary>
public sealed record ScheduledRunRequest
{
    public required string ScheduleId { get; init; }

    public required string Title { get; init; }

    public required string Prompt { get; init; }

    public required string RepositoryRoot { get; init; }

    /// <summary>Lane to run on; null uses the preferred default.</summary>
    public string? Lane { get; init; }

    /// <summary>Model to run; null uses the lane's own.</summary>
    public string? Model { get; init; }

    /// <summary>When the occurrence fired; default means now.</summary>
    public DateTime FiredUtc { get; init; }

    /// <summary>Whether the run may use native CLI lanes, which then run attended.</summary>
    public bool AllowNativeLanes { get; init; }
}

/// <summary>A started run: its session and the task that completes with its result.</summary>
public sealed record ScheduledRunHandle(string SessionId, Task<ScheduledRunResult> Completion);

/// <summary>How a run ended, with a short note.</summary>
public sealed record ScheduledRunResult(ScheduleRunOutcome Outcome, string? Note = null);

namespace SydeTor.Coding.Scheduling;

/// <summary>
/// A stored schedule: the operator-authored definition (what to run, where, when) and the run
/// state the scheduler keeps beside it. <see cref="Revision"/> guards definition edits.
/// </summary>
public sealed record CodingSchedule
{
    public required string Id { get; init; }

    /// <summary>Bumped by every definition edit.</summary>
    public long Revision { get; init; }

    public required string Title { get; init; }

    /// <summary>The instruction each run sends.</summary>
    public required string Prompt { get; init; }

    /// <summary>Repository the run works in.</summary>
    public required string RepositoryRoot { get; init; }

    /// <summary>Lane and model a run uses; null follows the defaults.</summary>
    public string? Lane { get; init; }

    public string? Model { get; init; }

    /// <summary>When the schedule fires.</summary>
    public required ScheduleRecurrence Recurrence { get; init; }

    /// <summary>Whether its runs may use native CLI lanes.</summary>
    public bool AllowNativeLanes { get; init; }

    /// <summary>IANA or Windows time zone the recurrence is read in.</summary>
    public string TimeZone { get; init; } = TimeZoneInfo.Local.Id;

    /// <summary>A paused schedule keeps its definition and does not fire.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>When the operator last changed the definition.</summary>
    public DateTime LastEditedUtc { get; init; }

    public ScheduleRunState Run { get; init; } = new();
}

/// <summary>What the scheduler knows about a schedule's runs.</summary>
public sealed record ScheduleRunState
{
    public ScheduleRunOutcome LastOutcome { get; init; }

    public DateTime? LastRunUtc { get; init; }

    public DateTime? NextRunUtc { get; init; }

    /// <summary>Session the last run worked in.</summary>
    public string? LastSessionId { get; init; }

    /// <summary>Short note on the last run (why it failed, was skipped or deferred).</summary>
    public string? LastNote { get; init; }
}

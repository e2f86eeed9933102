namespace SydeTor.Coding.Scheduling;

/// <summary>
/// A schedule's definition as an operator writes it; on an update, each value left null keeps the
/// schedule's own.
/// </summary>
public sealed record CodingScheduleEdit
{
    public string? Title { get; init; }

    public string? Prompt { get; init; }

    public string? RepositoryRoot { get; init; }

    public ScheduleRecurrence? Recurrence { get; init; }

    public string? TimeZone { get; init; }

    public string? Lane { get; init; }

    public string? Model { get; init; }

    public bool? Enabled { get; init; }

    public bool? AllowNativeLanes { get; init; }
}

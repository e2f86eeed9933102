using Cronos;

namespace SydeTor.Coding.Scheduling;

/// <summary>
/// When a schedule fires: daily or on weekdays at a time of day, every hour at a minute, every N minutes,
/// or by a five-field cron expression; times are read in the schedule's time zone.
/// </summary>
public sealed record ScheduleRecurrence
{
    public ScheduleRecurrenceKind Kind { get; init; }

    /// <summary>Time of day for <see cref="ScheduleRecurrenceKind.Daily"/> and <see cref="ScheduleRecurrenceKind.Weekdays"/>.</summary>
    public TimeOnly Time { get; init; }

    /// <summary>Minute past the hour for <see cref="ScheduleRecurrenceKind.Hourly"/>.</summary>
    public int Minute { get; init; }

    /// <summary>Minutes between runs for <see cref="ScheduleRecurrenceKind.EveryMinutes"/>.</summary>
    public int IntervalMinutes { get; init; }

    /// <summary>The expression for <see cref="ScheduleRecurrenceKind.Cron"/>.</summary>
    public string? Cron { get; init; }

    /// <summary>
    /// Reads a recurrence from the form's choice (<c>weekdays</c>, <c>daily</c>, <c>hourly</c>,
    /// <c>every_minutes</c>, <c>cron</c>) and its values; on failure the recurrence is null and the problem says why.
    /// </summary>
    public static (ScheduleRecurrence? Recurrence, string? Problem) Parse(string preset, string time, int minute, int interval, string? cron)
    {
        switch (preset.Trim().ToLowerInvariant())
        {
            case "daily" or "weekdays":
                if (!TimeOnly.TryParseExact(time, "HH:mm", out var at))
                    return (null, "Give the time as HH:mm.");
                return (new() { Kind = preset.Trim().Equals("daily", StringComparison.OrdinalIgnoreCase) ? ScheduleRecurrenceKind.Daily : ScheduleRecurrenceKind.Weekdays, Time = at }, null);
            case "hourly":
                return minute is >= 0 and <= 59 ? (new() { Kind = ScheduleRecurrenceKind.Hourly, Minute = minute }, null) : (null, "Give a minute from 0 to 59.");
            case "every_minutes":
                return interval is >= 5 and <= 1440 ? (new() { Kind = ScheduleRecurrenceKind.EveryMinutes, IntervalMinutes = interval }, null) : (null, "Give an interval from 5 to 1440 minutes.");
            case "cron":
                var text = cron?.Trim() ?? "";
                try
                {
                    CronExpression.Parse(text);
                    return (new() { Kind = ScheduleRecurrenceKind.Cron, Cron = text }, null);
                }
                catch (CronFormatException)
                {
                    return (null, "That is not a five-field cron expression (minute hour day month weekday).");
                }
            default:
                return (null, "Choose how often the schedule runs.");
        }
    }

    /// <summary>The recurrence in words, e.g. "Weekdays at 09:00".</summary>
    public string Describe() => Kind switch
    {
        ScheduleRecurrenceKind.Daily => $"Every day at {Time:HH\\:mm}",
        ScheduleRecurrenceKind.Weekdays => $"Weekdays at {Time:HH\\:mm}",
        ScheduleRecurrenceKind.Hourly => $"Every hour at minute {Minute}",
        ScheduleRecurrenceKind.EveryMinutes => $"Every {IntervalMinutes} minutes",
        _ => "Cron " + Cron,
    };

    /// <summary>The first firing after <paramref name="afterUtc"/>, read in <paramref name="zone"/>; null when there is none.</summary>
    public DateTime? NextUtc(DateTime afterUtc, TimeZoneInfo zone)
    {
        var after = DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc);
        if (Kind == ScheduleRecurrenceKind.EveryMinutes)
            return after.AddMinutes(Math.Max(1, IntervalMinutes));
        var expression = Kind switch
        {
            ScheduleRecurrenceKind.Daily => $"{Time.Minute} {Time.Hour} * * *",
            ScheduleRecurrenceKind.Weekdays => $"{Time.Minute} {Time.Hour} * * 1-5",
            ScheduleRecurrenceKind.Hourly => $"{Minute} * * * *",
            _ => Cron ?? "",
        };
        return CronExpression.Parse(expression).GetNextOccurrence(after, zone);
    }
}

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Coding.Scheduling;

/// <summary>
/// How often a schedule fires. Cron is the power option; the calendar options cover the
/// operator's recurring runs without asking anyone to remember cron syntax.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScheduleRecurrenceKind>))]
public enum ScheduleRecurrenceKind
{
    /// <summary>
    /// Stored by name through the string converter, so a renamed kind no longer reads back from
    /// saved schedules.
    /// </summary>
    Cron = 0,
    Daily = 1,
    Weekdays = 2,
    Hourly = 3,
    EveryMinutes = 4,
}

/// <summary>
/// What a schedule's last run did. None = has never run. Interrupted = a restart
/// cut the run short.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScheduleRunOutcome>))]
public enum ScheduleRunOutcome
{
    /// <summary>
    /// None is the zero value, so a schedule that was never run defaults to it.
    /// </summary>
    None = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4,
    Interrupted = 5,

    /// <summary>The name some hosts give <see cref="Succeeded"/>.</summary>
    Completed = Succeeded,

    /// <summary>The name some hosts give <see cref="Cancelled"/>.</summary>
    Canceled = Cancelled,

    /// <summary>The name some views give <see cref="Cancelled"/>: stopped before it finished.</summary>
    Stopped = Cancelled,

    /// <summary>The name some views give <see cref="Running"/> for a run this process is not running (another one is).</summary>
    AlreadyRunning = Running,
}

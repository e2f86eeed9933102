namespace SydeTor.Coding.Supervision;

/// <summary>
/// The exact process that pulses for the supervised app (or the watchdog): its instance, process
/// identity, the time of its last pulse and of its interface's last response.
/// </summary>
public sealed record SupervisorHost(string Instance, int ProcessId, long StartTimeUtcTicks, string Executable,
    DateTimeOffset PulseAt, DateTimeOffset UiAt, long Sequence)
{
    /// <summary>The app waits for the person (a question, an approval), which is no hang.</summary>
    public bool WaitingForHuman { get; init; }
}
